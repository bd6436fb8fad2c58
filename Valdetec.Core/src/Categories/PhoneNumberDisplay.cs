using System;
using System.Globalization;

namespace Valdetec.Core.Categories;

/// <summary>Formats phone numbers in the local pattern.</summary>
public static class PhoneNumberDisplay
{
    /// <summary>
    /// A phone number laid out for display, grouped the North American way where
    /// it reads as a North American number.
    /// </summary>
    public static string Format(string value)
        => Format(value, IsNorthAmericanRegion());

    /// <summary>
    /// Formats a phone number with its leading country code in the local layout.
    /// The bare 10-digit form is grouped the same way only when it reads as a
    /// local number: in regions where a national number can be written without
    /// its trunk prefix on every call, such as the United States and Canada, and
    /// nowhere else. Anywhere else ten bare digits are a national number like a
    /// United Kingdom mobile number starting 07, or an Australian mobile number
    /// starting 04, that would only mislead if grouped as though they were
    /// another country's.
    /// </summary>
    public static string Format(string value, bool bareTenDigitsAreLocal)
    {
        // Null becomes an empty string, and whitespace-only input is returned untrimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value ?? string.Empty;
        }

        var trimmed = value.Trim();
        // A plus is only accepted as the first character. One anywhere else is not a separator, so
        // the input comes back unchanged.
        var international = trimmed.StartsWith('+');

        // A phone number never exceeds sixteen digits (ITU-T E.164), so the
        // digits fit in a fixed stack buffer and no list is allocated.
        Span<char> digits = stackalloc char[16];
        var count = 0;

        foreach (var character in international ? trimmed.AsSpan(1) : trimmed.AsSpan())
        {
            if (char.IsAsciiDigit(character))
            {
                // A seventeenth digit means this is not a phone number, and the trimmed input is
                // returned.
                if (count == digits.Length)
                {
                    return trimmed;
                }

                digits[count++] = character;
                continue;
            }

            // Separators may be spelled out in the contact; any other character
            // makes it too unusual to be sure what it is worth.
            if (character != ' ' && character != '(' && character != ')' && character != '-' && character != '.')
            {
                return trimmed;
            }
        }

        int code;

        // Eleven digits with a leading 1 are accepted with or without the plus. For example, "+1
        // 415.555.0123" gives "+1 (415) 555-0123".
        if (count == 11 && digits[0] == '1')
        {
            code = 1;
        }
        else if (count == 10 && !international && bareTenDigitsAreLocal)
        {
            code = 0;
        }
        else
        {
            return trimmed;
        }

        // code is also the offset that skips the leading 1, so subscriber always holds ten digits.
        ReadOnlySpan<char> subscriber = digits.Slice(code, 10);

        // A North American area code, and the exchange code after it, never
        // start with nought or one.
        if (subscriber[0] is '0' or '1' || subscriber[3] is '0' or '1')
        {
            return trimmed;
        }

        // The +1 is always added, even for bare ten-digit input.
        return $"+1 ({subscriber[..3]}) {subscriber.Slice(3, 3)}-{subscriber[6..]}";
    }

    /// <summary>
    /// Whether the active region is one where a bare 10-digit number is a North
    /// American one: the United States, Canada and the closely related Caribbean
    /// and Pacific <c>+1</c> territories. A region that cannot be told counts as
    /// elsewhere.
    /// </summary>
    private static bool IsNorthAmericanRegion()
    {
        try
        {
            // Only these region codes count as North American. Any region that raises
            // ArgumentException is treated as elsewhere, which leaves bare ten digits ungrouped.
            return RegionInfo.CurrentRegion.TwoLetterISORegionName is "US" or "CA" or "PR" or "GU" or "VI" or "AS" or "MP";
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
