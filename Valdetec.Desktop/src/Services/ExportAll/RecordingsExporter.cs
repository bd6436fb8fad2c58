/*
 * Exports voicemail and Voice Memos recordings from a backup and builds one HTML table page for
 * each kind. Each exporter asks its provider for records and sorts them newest first. It then
 * looks up each audio file in the backup catalog and reads it whole. It tries to decode the audio
 * to WAVE through NAudio's Media Foundation reader. It writes the original, and any WAVE copy,
 * into the Recordings subfolder, then appends a table row. Missing and undecodable recordings are
 * counted and explained in footnotes below the table, and progress is reported once per record
 * through ThrottledProgress.
 */
using System.Globalization;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;
using NAudio.Wave;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// The export of voicemail (<c>Recordings/stamp sender</c>) and of Voice Memos
/// (<c>stamp name</c>), each listed on an HTML page.
///
/// A recording travels as the original, byte for byte. Where Media Foundation can decode it,
/// a WAVE copy is written beside it and played on the page; otherwise the original is only linked.
/// </summary>
internal static class RecordingsExporter
{
    /// <summary>The folder that inbox voicemail recordings go to.</summary>
    private const string RecordingsFolder = "Recordings";

    private const string RecentlyDeletedFolder = "Recently Deleted";

    /// <summary>
    /// The folder a voicemail list's recordings belong to, so a single voicemail can be
    /// regenerated from its own pane.
    /// </summary>
    internal static string VoicemailFolder(VoicemailList list) => list switch
    {
        VoicemailList.Spam => "Spam",
        VoicemailList.Deleted => "Deleted",
        _ => RecordingsFolder,
    };

    /// <summary>
    /// Writes each voicemail's original and WAVE copy under folder/Recordings, then writes
    /// Voicemail.html and returns its path, or an empty list when the provider listed nothing.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ExportVoicemailAsync(
        BackupSession session, IVoicemailProvider provider, string folder,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        var records = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
        // The resolver may be null, and For then always returns the sender exactly as stored.
        var resolver = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
        // A sender with no contact keeps the number or address the backup recorded.
        string For(string sender) => resolver?.ResolveName(sender) ?? sender;
        // Every write in this export goes through this one instance, and the page links to the
        // name it returns rather than the name requested.
        var names = new ExportNames();
        // The total is the record count, so the last Advance in the loop reaches done == total and
        // always reports.
        var throttle = new ThrottledProgress(progress, records.Count);

        var rows = new System.Text.StringBuilder();
        var missing = 0;
        var undecodable = 0;
        // Undated records sort as DateTimeOffset.MinValue and so end up last.
        foreach (var record in records.OrderByDescending(static record => record.When ?? DateTimeOffset.MinValue))
        {
            // A null entry means the backup has no such file, but the row is still written, with
            // the missing text in place of a player.
            var source = await session.Catalog.FindAsync(VoicemailRecord.Domain, record.AudioPath, cancellationToken).ConfigureAwait(false);
            string? original = null, playable = null;
            if (source is not null)
            {
                var bytes = await ReadAsync(session, source, cancellationToken).ConfigureAwait(false);
                // A failed decode only drops the player; the original is still written below.
                var wav = TryWav(bytes);
                if (wav is null)
                    undecodable++;
                // Any path containing "amr", in any case, gets .amr; every other path keeps its
                // own extension or falls back to .m4a.
                var extension = source.RelativePath.Contains("amr", StringComparison.OrdinalIgnoreCase)
                    ? ".amr" : Extension(source);
                var name = Stem(record.When, For(record.From)) + extension;
                original = await names.WriteAsync(folder, RecordingsFolder, name, bytes, cancellationToken).ConfigureAwait(false);
                // The WAVE copy shares the original's stem, and only its extension differs.
                if (wav is not null)
                    playable = await names.WriteAsync(folder, RecordingsFolder, Stem(record.When, For(record.From)) + ".wav", wav, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                missing++;
            }
            // Dates use the current culture's long date pattern "D", and an undated record gets an
            // empty cell.
            rows.Append("<tr><td>").Append(ExportHtml.Encode(For(record.From)))
                .Append("</td><td>").Append(ExportHtml.Encode(record.When?.ToLocalTime().ToString("D", CultureInfo.CurrentCulture) ?? ""))
                .Append("</td><td>").Append(ExportHtml.Encode(Duration(record.DurationSeconds))).Append("</td><td>");
            AppendPlayer(rows, RecordingsFolder, playable, original, "this recording is no longer present");
            rows.Append("</td></tr>");
            // The progress label is the resolved name, the same text shown in the From column.
            throttle.Advance(For(record.From));
        }
        // Every record appends a row, so this is empty only when the provider returned no records.
        if (rows.Length == 0)
            return [];

        var page = ExportHtml.Begin("Voicemail", null)
            + "<table><tr><th>From</th><th>Received</th><th>Duration</th><th>Recording</th></tr>" + rows + "</table>";
        // In an English culture, 1 gives "One recording is" and 1234 gives "1,234 recordings are".
        if (undecodable > 0)
            page += "<p>" + (undecodable == 1 ? "One recording is" : undecodable.ToString("N0", CultureInfo.CurrentCulture) + " recordings are")
                + " in a codec Windows cannot decode — those are linked without a player.</p>";
        if (missing > 0)
            page += "<p>" + (missing == 1 ? "One voicemail's recording is" : missing.ToString("N0", CultureInfo.CurrentCulture) + " voicemails' recordings are")
                + " no longer on the device; the rows still carry every field the backup recorded.</p>";
        await ExportHtml.WriteAsync(Path.Combine(folder, "Voicemail.html"), ExportHtml.End(new System.Text.StringBuilder(page)), cancellationToken).ConfigureAwait(false);
        return [Path.Combine(folder, "Voicemail.html")];
    }

    /// <summary>Voice Memos — the same player, but one flat row per recording and no folders.</summary>
    public static async Task<IReadOnlyList<string>> ExportVoiceMemosAsync(
        BackupSession session, IVoiceMemosProvider provider, string folder,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        var records = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
        var names = new ExportNames();
        var throttle = new ThrottledProgress(progress, records.Count);

        var rows = new System.Text.StringBuilder();
        var missing = 0;
        var undecodable = 0;
        foreach (var record in records.OrderByDescending(static record => record.RecordedAt ?? DateTimeOffset.MinValue))
        {
            // Unlike voicemail, each memo carries its own domain and relative path.
            var source = await session.Catalog.FindAsync(record.AudioDomain, record.AudioRelativePath, cancellationToken).ConfigureAwait(false);
            string? original = null, playback = null;
            if (source is not null)
            {
                var bytes = await ReadAsync(session, source, cancellationToken).ConfigureAwait(false);
                var wav = TryWav(bytes);
                if (wav is null)
                    undecodable++;
                // Memos skip the "amr" path test and use only the stored extension.
                var extension = Extension(source);
                original = await names.WriteAsync(
                    folder, RecordingsFolder,
                    Stem(record.RecordedAt, record.Title) + extension, bytes, cancellationToken).ConfigureAwait(false);
                if (wav is not null)
                    playback = await names.WriteAsync(
                        folder, RecordingsFolder,
                        Stem(record.RecordedAt, record.Title) + ".wav", wav, cancellationToken).ConfigureAwait(false);
            }

            // Untitled memos fall back to their Id, here and in the progress label.
            rows.Append("<tr><td>").Append(ExportHtml.Encode(record.Title ?? record.Id.ToString(CultureInfo.InvariantCulture))).Append("</td><td>")
                .Append(ExportHtml.Encode(record.RecordedAt?.ToLocalTime().ToString("D", CultureInfo.CurrentCulture) ?? "")).Append("</td><td>")
                .Append(ExportHtml.Encode(Duration(record.DurationSeconds))).Append("</td><td><audio controls preload=\"none\"");
            // Memos build their audio element here instead of calling AppendPlayer. With a WAVE
            // copy, the original's name is the fallback text inside the element. Playback is set
            // only when original is, so the null-forgiving operator holds.
            if (playback is not null)
                rows.Append(" src=\"").Append(ExportHtml.Href(RecordingsFolder + "/" + playback)).Append("\">").Append(ExportHtml.Encode(original!)).Append("</audio>");
            else if (original is not null)
                rows.Append(" src=\"").Append(ExportHtml.Href(RecordingsFolder + "/" + original)).Append("\"></audio>");
            else
            {
                // The element is left open here and closed by the "Not in this backup." text
                // below.
                rows.Append('>');
                // Only records with no catalog entry count here; undecodable ones still have an
                // original to link.
                missing++;
            }
            if (original is null)
                rows.Append(" Not in this backup.</audio>");
            rows.Append("</td></tr>");
            // Untitled memos report their Id, which matches the Name column.
            throttle.Advance(record.Title ?? record.Id.ToString(CultureInfo.InvariantCulture));
        }
        if (rows.Length == 0)
            return [];

        var list = ExportHtml.Begin("Voice Memos", null) + "<table><tr><th>Name</th><th>Recorded</th><th>Length</th><th>Recording</th></tr>" + rows + "</table>";
        if (undecodable > 0)
            list += "<p>" + (undecodable == 1 ? "One recording is" : undecodable.ToString("N0", CultureInfo.CurrentCulture) + " recordings are")
                + " in a codec Windows cannot decode — those are linked without a player.</p>";
        // In an English culture, 3 gives "3 memos' audio are".
        if (missing > 0)
            list += "<p>" + (missing == 1 ? "One memo's audio is" : missing.ToString("N0", CultureInfo.CurrentCulture) + " memos' audio are")
                + " not in this backup — the names, dates and lengths above come from the iCloud database.</p>";
        await ExportHtml.WriteAsync(Path.Combine(folder, "Voice Memos.html"), ExportHtml.End(new System.Text.StringBuilder(list)), cancellationToken).ConfigureAwait(false);
        return [Path.Combine(folder, "Voice Memos.html")];
    }

    /// <summary>A player for the playable copy where there is one, and a link to the original.</summary>
    private static void AppendPlayer(System.Text.StringBuilder rows, string folder, string? playable, string? original, string missingText)
    {
        // With no original, only the encoded missing text is written, with no player and no link.
        if (original is null)
        {
            rows.Append(ExportHtml.Encode(missingText));
            return;
        }
        // The player points at the WAVE copy, and a line break separates it from the link to the
        // original.
        if (playable is not null)
            rows.Append("<audio controls preload=\"none\" src=\"").Append(ExportHtml.Href(folder + "/" + playable)).Append("\"></audio><br>");
        rows.Append("<a href=\"").Append(ExportHtml.Href(folder + "/" + original)).Append("\">").Append(ExportHtml.Encode(original)).Append("</a>");
    }

    /// <summary>
    /// Uses local time in "yyyy-MM-dd HH-mm" with the invariant culture, where hyphens replace
    /// colons in the time. A null time leaves just the name.
    /// </summary>
    private static string Stem(DateTimeOffset? when, string name) =>
        (when is { } at ? at.ToLocalTime().ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture) + " " : string.Empty) + name;

    private static string Duration(double seconds)
    {
        // Rounds to whole seconds and clamps negatives to zero. For example, 75.6 becomes 76 s and
        // shows as "1:16".
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        // An hour or more adds the hours field, so 3725 s shows as "1:02:05".
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>The stored file's own extension, lowercased, or .m4a when it has none.</summary>
    private static string Extension(BackupEntry entry) =>
        (Path.GetExtension(entry.RelativePath) is { Length: > 0 } stored ? stored : ".m4a").ToLowerInvariant();

    private static async Task<byte[]> ReadAsync(BackupSession session, BackupEntry entry, CancellationToken cancellationToken)
    {
        // A voicemail is kilobytes; a corrupt length must not become an OutOfMemoryException,
        // which would take other independent collectors' imports down with it. A voice memo
        // may run for hours, so only voicemail has this bound.
        if (entry.Domain == VoicemailRecord.Domain && entry.Size > 64L << 20)
            throw new InvalidDataException("The recording is larger than any voicemail.");
        // The whole file is buffered in memory, because both the original write and the WAVE
        // decode need the complete byte array.
        using var buffer = new MemoryStream();
        // The backup stream is disposed as soon as the copy finishes, before the array is taken.
        await using (var stream = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false))
            await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        // ToArray returns a new array sized to the data actually read, not to the entry's recorded
        // size.
        return buffer.ToArray();
    }

    /// <summary>The recording decoded to WAVE through Media Foundation, or null where it cannot be decoded.</summary>
    private static byte[]? TryWav(byte[] audio)
    {
        // Any decoder or format exception becomes null, so one bad file leaves the others
        // unaffected.
        try
        {
            // The input stream is opened read-only over the caller's array.
            using var input = new MemoryStream(audio, false);
            using var reader = new StreamMediaFoundationReader(input);
            using var output = new MemoryStream();
            // Decodes the whole recording into a WAVE file held in memory.
            WaveFileWriter.WriteWavFileToStream(output, reader);
            // An output no longer than a 44-byte canonical header has no sample data and counts as
            // undecodable.
            return output.Length > 44 ? output.ToArray() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
