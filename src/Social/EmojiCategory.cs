/*
 * Groups emoji into seven categories, from Smileys to Symbols.
 */
namespace Lanvodex.Social;

public enum EmojiCategory
{
    Smileys,
    People,
    Animals,
    Food,
    Activities,
    Objects,
    Symbols,
}
