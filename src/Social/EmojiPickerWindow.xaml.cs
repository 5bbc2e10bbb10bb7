/*
 * Declares an immutable record that pairs an emoji string with its name and its category.
 */
using System.Windows;
using System.Windows.Controls;
using Lanvodex;

namespace Lanvodex.Social;

public sealed record EmojiEntry(string Emoji, string Name, EmojiCategory Category);
