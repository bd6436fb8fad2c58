namespace Valdetec.Devices;

using System.Globalization;

internal sealed record RestoreRefusal(long? Code, string? Description)
{
    // 211: Find My. The description is checked too.
    internal const long FindMyErrorCode = 211;

    /// <summary>
    /// Either sign is enough. The text test ignores case and accepts "Find My" or "FindMy".
    /// </summary>
    public bool IsFindMy => Code == FindMyErrorCode
        || Description is not null && (Description.Contains("Find My", StringComparison.OrdinalIgnoreCase) || Description.Contains("FindMy", StringComparison.OrdinalIgnoreCase));

    // A device-link reply gives its number and words; any other message gives
    // its first line, when that line is short and not a markup dump.
    public static RestoreRefusal Parse(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return new RestoreRefusal(null, null);
        }

        // A device-link reply that yields nothing is left empty rather than shown as raw markup.
        if (message.StartsWith(DeviceLinkReply.Prefix, StringComparison.Ordinal))
        {
            return DeviceLinkReply.TryParse(message, out long? code, out string? description)
                ? new RestoreRefusal(code, description)
                : new RestoreRefusal(null, null);
        }

        // The first line alone: the rest is the wrapped exception's type and trace.
        string headline = message.Split(['\r', '\n'], 2)[0].Trim();
        long? noCode = null;

        // The headline is kept only when it has 1 to 300 characters and holds no '<'.
        return new RestoreRefusal(noCode, headline is { Length: > 0 and <= 300 } && !headline.Contains('<', StringComparison.Ordinal) ? headline : null);
    }

    public string Describe()
    {
        // Find My wins over any code or words.
        if (IsFindMy)
        {
            return "The iPhone refused the restore because Find My is turned on.";
        }

        // All four code and description combinations are covered.
        return (Code, Description) switch
        {
            (long code, string description) => string.Create(CultureInfo.InvariantCulture, $"The iPhone ended the restore with error {code}: {description}"),
            (long code, null) => string.Create(CultureInfo.InvariantCulture, $"The iPhone ended the restore with error {code}."),
            (null, string description) => "The iPhone ended the restore: " + description,
            (null, null) => "The iPhone ended the restore with an error it did not explain.",
        };
    }
}
