using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// The per-export half of the demo: what is in scope, and what gets cut down to ten items.
/// </summary>
/// <remarks>
/// The allowance is asynchronous-local; the note a finished export leaves is process-wide.
/// </remarks>
internal static class DemoExport
{
    /// <summary>
    /// The save the demo currently allows on this asynchronous flow, if any.
    /// </summary>
    /// <remarks>
    /// Asynchronous-local because an export runs on the flow that allowed it and nowhere else.
    /// </remarks>
    private static readonly AsyncLocal<DemoExportScope?> CurrentScope = new();

    /// <summary>
    /// The formats the demo cuts down by itself, so a save dialog for one may open without an
    /// allowance.
    /// </summary>
    private static readonly string[] FileLimitedExtensions = [".csv", ".vcf", ".ics"];

    public static DemoExportScope? Current => CurrentScope.Value;

    /// <summary>The indentation a marked JSON export is written with.</summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Guards the note a finished export leaves.</summary>
    private static readonly object NoteGate = new();

    /// <summary>The last thing a finished export said about itself, or none.</summary>
    /// <remarks>
    /// How much was cut is only known after the work, so the words cannot be built before it.
    /// </remarks>
    private static string? _note;
    private static DateTimeOffset _noteAt;

    /// <summary>
    /// Allows the next save to go ahead, and counts what it produces.
    /// </summary>
    public static DemoExportScope Allow()
    {
        // The new scope remembers the one it replaces, so nested allowances unwind in order when
        // they are disposed.
        var scope = new DemoExportScope(CurrentScope.Value);
        CurrentScope.Value = scope;
        return scope;
    }

    /// <summary>
    /// Allows a confirmed save, and refuses without opening any dialog when it did not confirm.
    /// </summary>
    public static DemoExportScope? AllowWhen(bool approved) => approved ? Allow() : null;

    /// <summary>
    /// Allows a messenger save only for one whole conversation in a package the demo allows.
    /// </summary>
    /// <remarks>
    /// Several conversations, or a selection within one, are refused, and so is every package
    /// other than the organized folder (the portable folder) and the conversation archive (the ZIP).
    /// </remarks>
    public static DemoExportScope? AllowConversationExport(
        MessengerExportPackage package,
        bool severalConversations,
        bool selection) =>
        AllowWhen(!severalConversations && !selection && package is
            MessengerExportPackage.PortableFolder
            or MessengerExportPackage.Zip);

    /// <summary>
    /// Ends the save an allowance let through, and lets the next one gate itself again.
    /// </summary>
    internal static void Leave(DemoExportScope scope)
    {
        // Only the scope that is current on this flow is popped. Disposing an outer scope while an
        // inner one is current, or disposing twice, changes nothing.
        if (ReferenceEquals(CurrentScope.Value, scope))
        {
            CurrentScope.Value = scope.Outer;
        }
    }

    /// <summary>
    /// Wraps the pickers and the toast a session's commands use, so a save goes ahead only
    /// where the demo allows it.
    /// </summary>
    public static SessionServices Gate(SessionServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The unwrapped delegates are captured first, so each wrapper below calls the original
        // picker and toast.
        var pick = services.PickFolder;
        var save = services.PickSaveFile;
        var toast = services.ShowToast;
        return services with
        {
            PickFolder = () => PickFolderAsync(pick, toast),
            PickSaveFile = save is null ? null : request => PickSaveFileAsync(save, request, toast),
            // A successful save's toast is replaced by what the finished export said about
            // how much it kept, and that note is used only once.
            ShowToast = (message, good) => toast((good ? TakeNote() : null) ?? message, good),
        };
    }

    /// <summary>Refuses the folder picker unless this process has been allowed to use it.</summary>
    /// <returns>None picked when not allowed, which the command already treats as a clean stop.</returns>
    internal static Task<string?> PickFolderAsync(
        Func<Task<string?>> pickFolder,
        Action<string, bool> toast)
    {
        // Any earlier note is dropped when a pick starts, so a note left over from another save
        // cannot replace this save's success toast.
        ClearNote();
        if (Current is not null)
        {
            return pickFolder();
        }

        toast(DemoRules.NotInDemo(DemoEdition.Name(DemoFeature.SaveToFolder)), false);
        return Task.FromResult<string?>(null);
    }

    /// <summary>Refuses the save dialog unless this save is one the demo allows.</summary>
    /// <remarks>
    /// A CSV, vCard or iCalendar file is cut down once it is written, so its dialog may open
    /// without an allowance.
    /// </remarks>
    /// <returns>None picked when not allowed, which the command already treats as a clean stop.</returns>
    internal static Task<string?> PickSaveFileAsync(
        Func<SaveFileRequest, Task<string?>> pickSaveFile,
        SaveFileRequest request,
        Action<string, bool> toast)
    {
        ArgumentNullException.ThrowIfNull(request);
        ClearNote();
        // The extension is compared with its leading dot and ignoring case, so ".CSV" matches but
        // "csv" does not.
        if (Current is not null || IsLimitedByFile(request.Extension))
        {
            return pickSaveFile(request);
        }

        toast(DemoRules.NotInDemo(DemoEdition.Name(DemoFeature.ThisSave)), false);
        return Task.FromResult<string?>(null);
    }

    /// <summary>Whether a save produces one of the formats the demo can finish by itself.</summary>
    internal static bool IsLimitedByFile(string extension) =>
        FileLimitedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first <c>10</c> items, and records that the save was cut down.
    /// </summary>
    /// <remarks>
    /// A list of ten or fewer is returned as it is.
    /// </remarks>
    internal static IReadOnlyList<T> Take<T>(IReadOnlyList<T> items, string noun)
    {
        ArgumentNullException.ThrowIfNull(items);

        if (items.Count <= DemoRules.ItemsPerExport)
        {
            return items;
        }

        // The note is recorded before the copy, and the last Note call wins if several lists are
        // cut in one save.
        Note(DemoRules.SavedPart(DemoRules.ItemsPerExport, items.Count, noun));

        // The kept items are copied in source order. For example, 37 items keep the first 10, and
        // the note says 10 of 37.
        var kept = new List<T>(items.Take(DemoRules.ItemsPerExport));
        return new CappedExport<T>(kept);
    }

    /// <summary>
    /// A footer line marked with the product name.
    /// </summary>
    public static string MarkFooter(string footer) => $"{DemoRules.ProductName} · {footer}";

    /// <summary>
    /// Remembers what a finished export said about itself, until it is asked.
    /// </summary>
    /// <remarks>
    /// The note is dropped if nothing asks for it within two minutes, so a stale note is not
    /// shown for something else the user did.
    /// </remarks>
    internal static void Note(string text)
    {
        lock (NoteGate)
        {
            _note = text;
            // The time stamp lets TakeNote drop a note more than two minutes old.
            _noteAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Forgets any earlier note, when a new save begins.</summary>
    internal static void ClearNote()
    {
        lock (NoteGate)
        {
            // Only the text needs clearing, because TakeNote ignores the stamp once the text is
            // null.
            _note = null;
        }
    }

    /// <summary>What the last export said about itself, once only, or nothing.</summary>
    internal static string? TakeNote()
    {
        lock (NoteGate)
        {
            var note = _note;
            // The note is cleared even when it is too old to show, so it is handed out at most
            // once.
            _note = null;
            return note is not null && DateTimeOffset.UtcNow - _noteAt < TimeSpan.FromMinutes(2)
                ? note
                : null;
        }
    }

    /// <summary>
    /// Cuts a finished CSV, vCard or iCalendar export down to ten items, and marks a text,
    /// Markdown, HTML, JSON or ZIP export. Other formats are left alone.
    /// </summary>
    public static async Task FinishAsync(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // A path that was never written, or has been removed, is left alone without an error.
        if (!File.Exists(path))
        {
            return;
        }

        // Upper-casing makes the match case-insensitive. A file with no extension matches no case
        // and is left as it is.
        switch (Path.GetExtension(path).ToUpperInvariant())
        {
            case ".CSV":
                // The synchronous rewrite runs on the thread pool rather than on the caller's
                // thread.
                await Task.Run(() => FinishCsv(path)).ConfigureAwait(false);
                break;
            case ".VCF":
                await Task.Run(() => FinishBlocks(path, "VCARD", "NOTE", "contact")).ConfigureAwait(false);
                break;
            case ".ICS":
                await Task.Run(() => FinishBlocks(path, "VEVENT", "COMMENT", "event")).ConfigureAwait(false);
                break;
            case ".TXT":
            case ".MD":
                // The mark is appended on its own line.
                await AppendTextAsync(path).ConfigureAwait(false);
                break;
            case ".HTM" or ".HTML":
                await MarkHtmlAsync(path).ConfigureAwait(false);
                break;
            case ".JSON":
                await MarkJsonAsync(path).ConfigureAwait(false);
                break;
            case ".ZIP":
                await Task.Run(() => MarkZip(path)).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Limits a CSV export to ten data rows without treating quoted newlines as rows.</summary>
    /// <remarks>
    /// CSV can contain literal newlines inside quoted fields, so counting lines would count
    /// rows wrongly. The header gains an "Exported with" column, each of the first ten data
    /// rows carries the short mark in it, and the rest are dropped.
    /// The stream is scanned and written one character at a time, so
    /// the exported data is never loaded into memory to be rewritten; <see cref="TextReader.ReadLine"/> is
    /// not used, because it would hide whether the last line of the file ended in a break.
    /// </remarks>
    internal static void FinishCsv(string path)
    {
        // The byte-order mark is read before the rewrite, so the result has one exactly when the
        // input did.
        var wasUtf8Bom = StartsWithUtf8Bom(path);
        // The rewrite goes to a sibling file, and the original is replaced only once that file is
        // complete and closed.
        var temporary = path + ".demo";
        long records = 0;

        using (var source = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        using (var destination = new StreamWriter(temporary, false, new UTF8Encoding(wasUtf8Bom)))
        {
            var record = new StringBuilder();
            var quoted = false;
            // Read returns -1 at end of stream, and that ends the loop.
            while (source.Read() is var character and >= 0)
            {
                var symbol = (char)character;
                if (symbol == '"')
                {
                    // An escaped quote ("") toggles twice, so the state is right again once the
                    // pair is passed.
                    quoted = !quoted;
                }

                // A line feed inside quotes stays part of the current record.
                if (symbol == '\n' && !quoted)
                {
                    WriteCsvRecord(destination, record, "\n", ref records);
                    record.Clear();
                }
                else
                {
                    record.Append(symbol);
                }
            }

            // A last record with no line feed after it is still written, with no ending added.
            if (record.Length > 0)
            {
                // End-of-file has no ending of its own; keep the final column unterminated.
                WriteCsvRecord(destination, record, string.Empty, ref records);
            }
        }

        // This runs after both streams are closed by the using blocks, because the move needs the
        // handles released.
        File.Move(temporary, path, overwrite: true);
        // The header is one of the records, so it is taken away. Max keeps an empty file at zero.
        // For example, a header and 25 rows give records = 26, total = 25, and "10 of 25".
        var total = Math.Max(0, records - 1);
        if (total > DemoRules.ItemsPerExport)
        {
            Note(DemoRules.SavedPart(DemoRules.ItemsPerExport, total, "row"));
        }
    }

    private static void WriteCsvRecord(StreamWriter writer, StringBuilder record, string ending, ref long records)
    {
        var fields = record.ToString();
        // A CR before the line feed is moved into the ending, so the mark lands before "\r\n" and
        // not after the CR.
        if (ending.Length > 0 && fields.EndsWith('\r'))
        {
            fields = fields[..^1];
            ending = "\r\n";
        }

        // Blank lines are never counted as records. They are copied only while at most ten
        // records, the header included, have been written.
        if (fields.Length == 0)
        {
            // Preserve an already-complete boundary without forging a data row at end-of-file.
            if (records <= DemoRules.ItemsPerExport)
            {
                writer.Write(ending);
            }

            return;
        }

        // Record 1 is the header, and records 2 to 11 are the ten data rows.
        records++;
        if (records == 1)
        {
            writer.Write(fields + ",Exported with" + ending);
            return;
        }

        // Rows past the eleventh record are read and counted but never written.
        if (records <= DemoRules.ItemsPerExport + 1L)
        {
            // The mark is written as one more quoted field on each kept row.
            writer.Write(fields + ",\"" + DemoRules.ShortMark + '"' + ending);
        }
    }

    /// <summary>
    /// Limits a vCard or iCalendar export to ten blocks, and marks each one kept.
    /// </summary>
    /// <remarks>
    /// Lines are <see cref="TextReader.ReadLine"/>'d and re-written with CRLF, which only
    /// behaves the same here because the stream it counts is a plain one and both formats
    /// already use CRLF on the way out.
    /// </remarks>
    internal static void FinishBlocks(string path, string block, string field, string noun)
    {
        var begin = "BEGIN:" + block;
        var end = "END:" + block;
        var temporary = path + ".demo";
        var writeBom = StartsWithUtf8Bom(path);
        long count = 0;
        var inside = false;
        var kept = true;

        // The output keeps the input's BOM state and writes CRLF after every line.
        using (var source = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        using (var destination = new StreamWriter(temporary, false, new UTF8Encoding(writeBom)) { NewLine = "\r\n" })
        {
            string? line;
            while ((line = source.ReadLine()) is not null)
            {
                // A BEGIN line is matched only outside a block, trimmed and ignoring case. A
                // repeated BEGIN of the same type inside a block is copied as an ordinary line.
                if (!inside && line.Trim().Equals(begin, StringComparison.OrdinalIgnoreCase))
                {
                    inside = true;
                    count++;
                    // Blocks 1 to 10 are kept. From the eleventh on, every line up to and
                    // including its END is dropped.
                    kept = count <= DemoRules.ItemsPerExport;
                }

                if (inside && line.Trim().Equals(end, StringComparison.OrdinalIgnoreCase))
                {
                    if (kept)
                    {
                        // The mark goes just before END, so it is a property of the block, written
                        // as field + ":" + ShortMark.
                        destination.WriteLine(field + ":" + DemoRules.ShortMark);
                        destination.WriteLine(line);
                    }

                    inside = false;
                    // Kept is reset, so lines outside any block, such as a calendar's own header
                    // and footer, are always copied.
                    kept = true;
                    continue;
                }

                if (kept)
                {
                    destination.WriteLine(line);
                }
            }
        }

        File.Move(temporary, path, overwrite: true);
        if (count > DemoRules.ItemsPerExport)
        {
            Note(DemoRules.SavedPart(DemoRules.ItemsPerExport, count, noun));
        }
    }

    private static async Task AppendTextAsync(string path)
    {
        // The footer is encoded to match the file's byte-order mark. GetBytes emits no preamble,
        // so no BOM lands mid-file.
        var encoding = DetectEncoding(path);
        var footer =
            Environment.NewLine +
            Environment.NewLine +
            DemoRules.ExportMark +
            Environment.NewLine;
        var bytes = encoding.GetBytes(footer);
        // Append mode starts writing at the end, so the existing content is never read or
        // rewritten.
        await using var stream = File.Open(path, FileMode.Append, FileAccess.Write, FileShare.None);
        await stream.WriteAsync(bytes).ConfigureAwait(false);
    }

    private static async Task MarkHtmlAsync(string path)
    {
        var encoding = DetectEncoding(path);
        // DetectEncoding reports UTF-8 without a BOM, so the BOM is checked separately and
        // restored when writing.
        var bom = StartsWithUtf8Bom(path);
        var text = await File.ReadAllTextAsync(path, encoding).ConfigureAwait(false);
        var notice =
            "<footer style=\"margin:24px 0 8px;padding-top:8px;border-top:1px solid #ccc;" +
            "font:13px system-ui,sans-serif;color:#555\">" +
            DemoRules.ExportMark +
            ". Get ValdeTec at <a href=\"" + DemoRules.WebAddress + "\">" +
            DemoRules.WebAddressLabel + "</a>.</footer>\n";
        // The footer goes before the last </body>, ignoring case, so it stays inside the body.
        // With no </body>, it is added at the end.
        var split = text.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        text = split < 0 ? text + notice : text.Insert(split, notice);

        Encoding output = encoding is UTF8Encoding ? new UTF8Encoding(bom) : new UnicodeEncoding(encoding.CodePage == 1201, true);
        await File.WriteAllTextAsync(path, text, output).ConfigureAwait(false);
    }

    private static async Task MarkJsonAsync(string path)
    {
        JsonNode? root;
        await using (var source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            try
            {
                root = await JsonNode.ParseAsync(source, cancellationToken: default)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // Not JSON that can be marked, so it is left as it is.
                return;
            }
        }

        // An object root gains or replaces one property. In an array, only object elements are
        // marked. A scalar or null root leaves the file untouched.
        if (root is JsonObject sent)
        {
            sent["exportedWith"] = DemoRules.ShortMark;
        }
        else if (root is JsonArray messages)
        {
            foreach (var post in messages.OfType<JsonObject>())
            {
                post["exportedWith"] = DemoRules.ShortMark;
            }
        }
        else
        {
            return;
        }

        // The file is rewritten indented and as UTF-8 without a BOM, whatever its earlier layout.
        await File.WriteAllTextAsync(path, root.ToJsonString(Indented), new UTF8Encoding(false))
            .ConfigureAwait(false);
    }

    private static void MarkZip(string path)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Update);
        const string name = "Exported with ValdeTec Demo.txt";
        // This writer is declared after the archive, so it is disposed first and the entry is
        // complete before the archive saves.
        using var file = new StreamWriter(
            archive.CreateEntry(name).Open(),
            new UTF8Encoding(false));
        file.Write(DemoRules.ExportMark + Environment.NewLine);
    }

    private static bool StartsWithUtf8Bom(string path)
    {
        // At most three bytes, in a buffer that does not outlive the call.
        Span<byte> start = stackalloc byte[3];
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file shorter than three bytes has no mark.
        return stream.Read(start) == 3 &&
               start[0] == 0xEF &&
               start[1] == 0xBB &&
               start[2] == 0xBF;
    }

    /// <remarks>
    /// Only the two byte-order marks .NET itself understands, so UTF-8 stays what every
    /// formatter already writes; a file that opens with anything else is treated as UTF-8
    /// rather than guessed at.
    /// </remarks>
    private static Encoding DetectEncoding(string path)
    {
        Span<byte> start = stackalloc byte[2];
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var count = stream.Read(start);
        // FF FE marks little-endian UTF-16 and FE FF marks big-endian. These encodings are made
        // without a preamble of their own.
        if (count == 2 && start[0] == 0xFF && start[1] == 0xFE)
        {
            return new UnicodeEncoding(false, false);
        }

        if (count == 2 && start[0] == 0xFE && start[1] == 0xFF)
        {
            return new UnicodeEncoding(true, false);
        }

        return new UTF8Encoding(false);
    }
}
