/*
 * Turns a search term with quote marks into a match expression and a leftover list. Each parsed
 * word of three or more runes is wrapped in double quotes and joined with AND, and shorter words
 * go to ShortParts.
 */
namespace Valdetec.Core.Search;

public sealed record QuotedTerm(string? TrigramMatch, IReadOnlyList<string> ShortParts)
{
    public static QuotedTerm? From(string term)
    {
        var source = new SearchWords(term, System.Globalization.CultureInfo.InvariantCulture);
        if (!source.HasQuoteMarks || source.Words.Count == 0)
            return null;

        var trigram = new System.Text.StringBuilder();
        var shortParts = new List<string>();
        foreach (var part in source.Words)
        {
            // Example: the term "ab" big cats yields TrigramMatch "big" AND "cats" and ShortParts
            // [ab].
            if (part.EnumerateRunes().Count() < 3)
            {
                shortParts.Add(part);
                continue;
            }

            if (trigram.Length > 0)
                trigram.Append(" AND ");
            trigram.Append('"').Append(part).Append('"');
        }

        return new QuotedTerm(trigram.Length == 0 ? null : trigram.ToString(), shortParts);
    }
}
