using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// The limits and the wording of the no-payment edition, in one place.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="DemoEdition"/> so that the sentences and the cut-off times can
/// be reviewed without a UI or a platform in sight.
/// </remarks>
internal static class DemoRules
{
    /// <summary>
    /// This is the same constant as DemoEdition's, so every sentence names the product identically.
    /// </summary>
    public const string ProductName = DemoEdition.ProductName;

    public const string WebAddress = "https://valdetec.example";
    public const string WebAddressLabel = "valdetec.example";

    /// <summary>Messages read, searched and exported are the newest 30 days.</summary>
    public const int MessageWindowDays = 30;

    /// <summary>
    /// The most of anything one save produces.
    /// </summary>
    public const int ItemsPerExport = 10;

    /// <summary>
    /// At most this many rows are counted when a search reports how many there were.
    /// </summary>
    public const int SearchCountCap = 5000;

    /// <summary>The line a sample export is marked with in its own footer.</summary>
    public const string ExportMark =
        $"Exported with {ProductName}, which saves up to 10 items per export. " +
        $"Get ValdeTec at {WebAddress}";

    /// <summary>
    /// The mark for the smaller fragment inside a larger file, such as one vCard in a vCard
    /// export or one calendar event in an iCalendar export.
    /// </summary>
    public const string ShortMark = $"{ProductName} - {WebAddressLabel}";

    /// <summary>The label for what is older than the message window.</summary>
    public const string OlderPreview = "Older than 30 days";

    /// <summary>What a rebuilt item shows instead of its details.</summary>
    public const string HiddenDeletedItem = "Rebuilt item details are limited in ValdeTec Demo";

    /// <summary>What a deleted message shows instead of its details.</summary>
    public const string HiddenDeletedMessage = "Deleted message details are limited in ValdeTec Demo";

    /// <summary>The words of a demo banner that are a link.</summary>
    public const string BannerLink = "Get the full ValdeTec";

    /// <summary>The oldest instant that is still the most recent 30 days.</summary>
    public static DateTimeOffset Cutoff(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // This is measured from UTC now, so the window is exactly 30 times 24 hours back, whatever
        // the local clock does.
        return clock.GetUtcNow().AddDays(-MessageWindowDays);
    }

    /// <summary>Whether a post is new enough to be shown at all.</summary>
    /// <remarks>
    /// The comparison is inclusive on the boundary: a message exactly 30 days old was still
    /// part of the last 30, and the reader, the preview and the search must not cut that one
    /// off three different ways.
    /// </remarks>
    public static bool IsRecent(DateTimeOffset? time, DateTimeOffset cutoff) =>
        time >= cutoff;

    /// <summary>
    /// Only a count of exactly 1 takes the singular, so 0 reads "0 older messages".
    /// </summary>
    public static string OlderMessages(long count) =>
        $"{Number(count)} {(count == 1 ? "older message - get ValdeTec to read it" : "older messages - get ValdeTec to read them")}";


    /// <summary>The one note the Messages sidebar shows for what is recent and what is older.</summary>
    public static string HistorySummary(long recent, long older) =>
        (recent == 0 ? "No messages" : SizeFormat.Count(recent, "message")) +
        $" in the last {MessageWindowDays} days · {Number(older)} older";

    /// <summary>What the demo says in place of a full app's older messages and conversations.</summary>
    public static string OlderMessengerItems(long readable, long notifications, long other)
    {
        // With all three counts at zero, the result is an empty string. Otherwise the sentences
        // are joined by single spaces.
        var parts = new List<string>(capacity: 3);

        if (readable > 0)
        {
            var subject = readable == 1 ? "older item has" : "older items have";
            parts.Add($"{Number(readable)} {subject} readable content in the full version of ValdeTec.");
        }

        if (notifications > 0)
        {
            var noun = notifications == 1 ? "notification" : "notifications";
            parts.Add($"{Number(notifications)} older {noun} without message text. The full app shows " +
                $"available details such as sender and time.");
        }

        if (other > 0)
        {
            var subject = other == 1 ? "item has" : "items have";
            parts.Add($"{Number(other)} older {subject} no readable text or available attachment in this backup.");
        }

        return string.Join(' ', parts);
    }

    /// <summary>The older-matches suffix shown beside a search result count.</summary>
    /// <remarks>
    /// <paramref name="atLeast"/> adds the plus sign that means the search reached its own
    /// count limit, so the demo never prints a precise count it did not make.
    /// </remarks>
    public static string OlderMatches(long count, bool atLeast) =>
        count > 0 ? $" · +{Number(count)}{(atLeast ? "+" : string.Empty)} older search {(count == 1 && !atLeast ? "result" : "results")}" : string.Empty;

    /// <summary>What an export tells a user it kept of its whole.</summary>
    public static string SavedPart(long kept, long total, string noun) =>
        $"{ProductName} saved {Number(kept)} of {SizeFormat.Count(total, noun)}. " +
        $"Get ValdeTec at {WebAddressLabel} to save them all.";

    public static string NotInDemo(string what) =>
        $"{what} isn't in {ProductName}. Get ValdeTec at {WebAddressLabel} to use it.";

    /// <summary>
    /// "N0" groups digits by the current culture, so 12345 becomes "12,345" under en-US.
    /// </summary>
    public static string Number(long value) => value.ToString("N0");
}
