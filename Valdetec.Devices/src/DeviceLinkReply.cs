namespace Valdetec.Devices;

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Netimobiledevice;
using Netimobiledevice.Plist;

// The device answers a refused request with a small XML document that starts
// "Device link error:". What matters to a reader is two things from inside it:
// the number and what the device says about it.
internal static partial class DeviceLinkReply
{
    internal const string Prefix = "Device link error:";

    // Only the first line of the device's words is kept, cut to this length.
    private const int MaxDescriptionLength = 200;

    /// <summary>
    /// Both outputs stay null when this returns false. It returns true as soon as either one is
    /// found.
    /// </summary>
    internal static bool TryParse(string message, out long? code, out string? description)
    {
        code = null;
        description = null;

        if (string.IsNullOrEmpty(message) || !message.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The plist starts at the first '<'; the prefix text before it is not XML.
        int plistStart = message.IndexOf('<', StringComparison.Ordinal);
        if (plistStart >= 0)
        {
            try
            {
                PropertyNode parsed = PropertyList.LoadFromByteArray(Encoding.UTF8.GetBytes(message[plistStart..]));

                // A root that is not a dictionary, or a parse that throws, falls through to the
                // patterns. A dictionary with neither key returns false at once.
                if (parsed is DictionaryNode reply)
                {
                    // Only an integer node counts. A number stored as a string leaves the code
                    // null.
                    code = reply.TryGetValue("ErrorCode", out PropertyNode? value) && value is IntegerNode number
                        ? number.SignedValue
                        : null;

                    description = Tidy(reply.TryGetValue("ErrorDescription", out PropertyNode? text) && text is StringNode words
                        ? words.Value
                        : null);

                    return code is not null || description is not null;
                }
            }
            catch (Exception ex) when (ex is NetimobiledeviceException or XmlException or FormatException
                or NotSupportedException or InvalidOperationException or ArgumentException
                or InvalidCastException or IndexOutOfRangeException or KeyNotFoundException or IOException)
            {
                // A dump that will not parse is still read by the patterns below.
            }
        }

        Match codeMatch = ErrorCodePattern().Match(message);
        if (codeMatch.Success && long.TryParse(codeMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedCode))
        {
            code = parsedCode;
        }

        Match textMatch = ErrorDescriptionPattern().Match(message);
        if (textMatch.Success)
        {
            // The raw match still holds XML entities such as "&amp;". The plist path got them
            // already decoded.
            description = Tidy(WebUtility.HtmlDecode(textMatch.Groups[1].Value));
        }

        return code is not null || description is not null;
    }

    private static string? Tidy(string? description)
    {
        // Whitespace-only words become null, so they do not count as a found description.
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        // A 250-character first line becomes its first 200 characters plus "…", 201 in all.
        string first = description.Split(['\n', '\r'], 2)[0].Trim();
        return first.Length > MaxDescriptionLength ? first[..MaxDescriptionLength] + "…" : first;
    }

    // The same pair of keys out of the raw reply, for the path that could not
    // be opened as a plist at all.
    [GeneratedRegex(@"<key>ErrorCode</key>\s*<integer>(-?\d+)</integer>", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorCodePattern();

    /// <summary>
    /// The match stops at the first '&lt;', so a description holding markup or CDATA is not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"<key>ErrorDescription</key>\s*<string>([^<]*)</string>", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorDescriptionPattern();
}
