/*
 * Distinguishes two flavors; Retail, being first, is the default value.
 */
namespace Lanvodex;

public enum WowFlavor
{
    Retail,
    Forever,
}
