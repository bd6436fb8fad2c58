using System.Globalization;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The letter or letters drawn when a conversation's list row asks for a name tile with no photo.
/// </summary>
internal static class AvatarInitials
{
    /// <summary>
    /// The first characters a person's words start with, up to two, in the order the words appear, upper-cased and
    /// skipping words that start with neither a letter nor a digit. A blank name draws "#"; when no word qualifies,
    /// the name's first text element is shown, so every name still gets a tile.
    /// </summary>
    public static string From(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "#";
        }

        // Words split only on spaces, and word[0] is one UTF-16 unit. So a word opening with a
        // surrogate pair fails IsLetterOrDigit. "ada lovelace king" gives "AL".
        string initials = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word[0])
            .Where(char.IsLetterOrDigit)
            .Take(2)
            .Aggregate(string.Empty, (current, character) => current + char.ToUpperInvariant(character));
        if (initials.Length > 0)
        {
            return initials;
        }

        // Every word began with a punctuation character or an emoji: the first grapheme cluster of the name itself,
        // so a two-codepoint emoji is not cut in half.
        string trimmed = name.Trim();
        // The name is not blank, so trimmed holds at least one text element.
        return trimmed[..StringInfo.GetNextTextElementLength(trimmed)];
    }
}
