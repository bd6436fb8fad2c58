using System.Globalization;
using Valdetec.Core.Activity;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Exports the timeline's matching activity as CSV, HTML or text.</summary>
internal static class TimelineExporter
{
    /// <summary>The columns of one activity, in the order <see cref="WriteCsvAsync"/> writes them.</summary>
    public static IReadOnlyList<string> CsvHeader { get; } =
        ["Time", "Kind", "Title", "Text", "Details", "Who", "Conversation", "App"];

    /// <summary>A sortable time with its offset: "2024-05-12 10:15:00 +02:00".</summary>
    public static string CsvTime(DateTimeOffset when) =>
        when.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>What happened, in a few words: "Message sent", "Missed call", "Video".</summary>
    public static string Kind(ActivityEvent item) => item.Kind switch
    {
        ActivityKind.Message => item.Direction == ActivityDirection.Outgoing ? "Message sent" : "Message received",
        ActivityKind.Messenger => item.Direction == ActivityDirection.Outgoing ? "App message sent" : "App message received",
        ActivityKind.Call => item.Direction switch
        {
            ActivityDirection.Missed => "Missed call",
            ActivityDirection.Outgoing => item.Is(ActivityTraits.FaceTime) ? "FaceTime call made" : "Call made",
            _ => item.Is(ActivityTraits.FaceTime) ? "FaceTime call received" : "Call received",
        },
        ActivityKind.Voicemail => "Voicemail",
        ActivityKind.Photo => item.Is(ActivityTraits.Video) ? "Video" : "Photo",
        ActivityKind.Note => "Note",
        _ => "Web page visited",
    };

    /// <summary>One row per activity.</summary>
    public static Task WriteCsvAsync(string path, ActivityView view, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(view);
        return CsvWriter.WriteAsync(path, CsvHeader, Rows(view, cancellationToken), cancellationToken);
    }

    /// <summary>One table a day, as the person history writes it, without a Files column.</summary>
    public static Task WriteHtmlAsync(string path, string title, string subtitle, ActivityView view, CancellationToken cancellationToken) =>
        PersonHistoryExporter.WriteHtmlAsync(path, title, subtitle, view, PersonHistoryMedia.None, cancellationToken);

    /// <summary>Day headings and indented entries, as the person history writes them.</summary>
    public static Task WriteTextAsync(string path, string title, string subtitle, ActivityView view, CancellationToken cancellationToken) =>
        PersonHistoryExporter.WriteTextAsync(path, title, subtitle, view, PersonHistoryMedia.None, cancellationToken);

    private static IEnumerable<IReadOnlyList<string>> Rows(ActivityView view, CancellationToken cancellationToken)
    {
        for (var position = 0; position < view.Count; position++)
        {
            if ((position & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var entry = view.Log.Describe(view.Indices[position]);
            yield return [CsvTime(entry.When), Kind(entry.Event), entry.Title, entry.Text, entry.Detail,
                entry.Who ?? string.Empty, entry.Conversation ?? string.Empty, entry.App ?? string.Empty];
        }
    }
}
