/*
 * Finds the Wallet pass.json files in the backup, reads each one into a table row, and exports the
 * passes as .pkpass archives. Create builds the data set, and the same search (PassFilesAsync)
 * serves both the presence check and the loading. Loading fills two lists, rows and folders, in
 * step, so that index i in each belongs to the same pass. The whole-zip document (WriteAllAsync)
 * and the selection export (SaveAsync) both use those lists, and both hand each folder to
 * WritePassAsync, which zips that folder's files into a single .pkpass.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;

namespace Valdetec.Infrastructure.DataSets;

///<summary>
/// The boarding passes, tickets and cards in Wallet, with every field on the front and the back, and
/// the barcode. A pass can be saved back as a .pkpass made from the files of its folder in the
/// backup, unchanged, so that the issuer's signature still holds. Each .pkpass is named for the
/// issuer and the pass.
///</summary>
internal static class WalletPasses
{
    /// <summary>
    /// Passes are looked for only in this domain, and WritePassAsync lists a pass's files from the
    /// same domain.
    /// </summary>
    private const string Home = "HomeDomain";
    private const string PassesFolder = "Library/Passes/";
    /// <summary>
    /// The cap on each file copied into an exported pass; a larger file fails that pass with a
    /// BackupException.
    /// </summary>
    private const long MaxPassFileBytes = 16L * 1024 * 1024;
    /// <summary>
    /// The cap on a pass.json; a larger one is never read and is counted as unreadable.
    /// </summary>
    private const long MaxPassJsonBytes = 2L * 1024 * 1024;

    // The five styles of pass: the first one the pass.json holds as an object gives the pass its kind,
    // and a pass.json with none of them is not read as a pass.
    private static readonly (string Name, string Kind)[] Styles =
    [
        ("boardingPass", "Boarding pass"),
        ("eventTicket", "Event ticket"),
        ("storeCard", "Store card"),
        ("coupon", "Coupon"),
        ("generic", "Pass"),
    ];

    /// <summary>
    /// The order here sets the order of the pairs in Details and in Every field; backFields reach
    /// only Every field.
    /// </summary>
    private static readonly string[] FieldGroups =
        ["headerFields", "primaryFields", "secondaryFields", "auxiliaryFields", "backFields"];

    /// <summary>
    /// The values Read returns follow this order one for one, and PassName relies on Issuer being
    /// at index 0 and Pass at index 1.
    /// </summary>
    private static readonly DataSetColumn[] Columns =
    [
        new("Issuer", DataSetValueKind.Text, VisibleByDefault: true, Width: 200),
        new("Pass", DataSetValueKind.Text, VisibleByDefault: true, Width: 240),
        new("Kind", DataSetValueKind.Text, VisibleByDefault: true, Width: 120),
        new("Details", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
        new("Date", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
        new("Expires", DataSetValueKind.Date, VisibleByDefault: false, Width: 170),
        new("Voided", DataSetValueKind.Boolean, VisibleByDefault: false, Width: 80),
        new("Every field", DataSetValueKind.Text, VisibleByDefault: false, Width: 400),
        new("Barcode", DataSetValueKind.Text, VisibleByDefault: false, Width: 200),
        new("Serial number", DataSetValueKind.Text, VisibleByDefault: false, Width: 160),
    ];

    internal static IDataSet Create(DataSetSource source)
    {
        // The search runs afresh on each call, so presence and loading each query the backup. The
        // ordinal sort keeps the row order stable, and any match outside the domain or folder is
        // dropped.
        async Task<IReadOnlyList<BackupEntry>> PassFilesAsync(CancellationToken ct) =>
        [
            .. (await source.FindByPathAsync(".pkpass/pass.json", ct, limit: 5_000).ConfigureAwait(false))
                .Where(file => file.Domain == Home && file.RelativePath.StartsWith(PassesFolder, StringComparison.Ordinal))
                .OrderBy(file => file.RelativePath, StringComparer.Ordinal),
        ];

        return new DataSet(
            new DataSetInfo("wallet-passes", "Wallet passes", "pass", DataSetGroup.Tools,
                "The boarding passes, tickets, loyalty and store cards in Wallet. Select some to save them "
                + "as .pkpass files Wallet can add back.", "com.apple.Passbook", "Save selected as .pkpass…"),
            Columns,
            async ct => await PassFilesAsync(ct).ConfigureAwait(false) is { Count: > 0 }
                ? new CategoryPresence(CategoryAvailability.Available)
                : DataSetSource.NotInBackup("Wallet passes"),
            async ct =>
            {
                // rows and folders must grow together, because the exports look up a pass's folder
                // by its row index.
                var rows = new List<IReadOnlyList<object?>>();
                var folders = new List<string>();
                var unreadable = 0;
                foreach (var file in await PassFilesAsync(ct).ConfigureAwait(false))
                {
                    // An oversized file, or one the read returns nothing for, falls into the
                    // unreadable count below.
                    byte[]? json = file.Size <= MaxPassJsonBytes
                        ? await source.ReadBytesAsync(file, MaxPassJsonBytes, ct).ConfigureAwait(false)
                        : null;
                    var row = json is null ? null : Read(json);
                    if (row is null)
                    {
                        unreadable++;
                        continue;
                    }
                    rows.Add(row);
                    // The pass's folder is its pass.json path cut at the last slash, so
                    // "Library/Passes/a.pkpass/pass.json" gives "Library/Passes/a.pkpass".
                    folders.Add(file.RelativePath[..file.RelativePath.LastIndexOf('/')]);
                }

                // The note changes with the count: 1 gives "1 pass was", and 1200 gives "1,200
                // passes were".
                return new DataSetTable(Columns, rows,
                    Note: unreadable == 0 ? null : $"{unreadable:N0} pass{(unreadable == 1 ? " was" : "es were")} not in a form Valdetec could read.",
                    Documents:
                    [
                        new DataSetDocument("Wallet passes.zip", "every pass as a .pkpass file",
                            (stream, token) => WriteAllAsync(source, rows, folders, stream, token)),
                    ],
                    SelectionExport: new DataSetSelectionExport(
                        (chosen, folder, progress, token) => SaveAsync(source, rows, folders, chosen, folder, progress, token))
                    {
                        FileName = index => DataSetExporter.SafeName(PassName(rows[index])) + ".pkpass",
                    });
            });
    }

    /// <summary>One pass.json, to its row; <c>null</c> where it is not a pass of a recognised kind.</summary>
    internal static IReadOnlyList<object?>? Read(byte[] json)
    {
        JsonDocument document;
        try
        {
            // Depth is limited to 32, and trailing commas and comments are tolerated. Any other
            // malformed JSON ends up as null, which the caller counts as unreadable.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 32,
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            var pass = document.RootElement;
            if (pass.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The first style in Styles order wins, so a pass.json holding both an eventTicket and
            // a generic object is an Event ticket. When nothing matches, the default tuple has a
            // null Name.
            var style = Styles.FirstOrDefault(candidate =>
                pass.TryGetProperty(candidate.Name, out var found) && found.ValueKind == JsonValueKind.Object);
            if (style.Name is null)
            {
                return null;
            }

            var fields = pass.GetProperty(style.Name);
            var detail = new List<string>();
            var shown = new List<string>();
            foreach (var group in FieldGroups)
            {
                if (!fields.TryGetProperty(group, out var values) || values.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var field in values.EnumerateArray())
                {
                    // A field with no value, or only a blank one, is skipped entirely. Number
                    // values come through as their raw JSON text, and booleans as Yes or No.
                    var value = Text(field, "value");
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }
                    var label = Text(field, "label");
                    // A label of "Gate" with a value of "B12" gives "Gate: B12"; with no label,
                    // only "B12" is kept.
                    var pair = string.IsNullOrWhiteSpace(label) ? value : $"{label}: {value}";
                    // Line breaks become spaces so that a multi-line back field stays on one line
                    // once the pairs are joined with "; ".
                    shown.Add(pair.ReplaceLineEndings(" "));
                    // Only the primary and secondary fields go into Details.
                    if (group is "primaryFields" or "secondaryFields")
                    {
                        detail.Add(pair.ReplaceLineEndings(" "));
                    }
                }
            }

            string? barcode = null;
            // Takes the first entry in the barcodes array whose message Text can read. Only when
            // none is found does it fall back to the single barcode object.
            if (pass.TryGetProperty("barcodes", out var codes) && codes.ValueKind == JsonValueKind.Array)
            {
                barcode = codes.EnumerateArray().Select(code => Text(code, "message"))
                    .FirstOrDefault(message => message is not null);
            }
            barcode ??= pass.TryGetProperty("barcode", out var single) ? Text(single, "message") : null;

            // The description is used as the pass name, and logoText stands in when it is absent.
            // Voided is null unless the JSON holds a real true or false.
            return
            [
                Text(pass, "organizationName"),
                Text(pass, "description") ?? Text(pass, "logoText"),
                style.Kind,
                detail.Count == 0 ? null : string.Join("; ", detail),
                Date(Text(pass, "relevantDate")),
                Date(Text(pass, "expirationDate")),
                pass.TryGetProperty("voided", out var voided) && voided.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? voided.GetBoolean()
                    : null,
                shown.Count == 0 ? null : string.Join("; ", shown),
                barcode,
                Text(pass, "serialNumber"),
            ];
        }
    }

    /// <summary>
    /// Returns null when the owner is not an object, the property is missing, or the value is null,
    /// an object or an array.
    /// </summary>
    private static string? Text(JsonElement owner, string name)
    {
        if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(name, out var found))
        {
            return null;
        }
        return found.ValueKind switch
        {
            JsonValueKind.String => found.GetString(),
            JsonValueKind.Number => found.GetRawText(),
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            _ => null,
        };
    }

    /// <summary>
    /// Text with no offset is read as UTC, while text with its own offset keeps it. Null or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? Date(string? text) => DateTimeOffset.TryParse(
        text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var when)
        ? when
        : null;

    // The chosen passes, each saved as its own .pkpass in the destination folder: a pass that could not
    // be written is named among the problems rather than stopping the rest, and its half-written file
    // is deleted.
    private static async Task<DataSetSelectionResult> SaveAsync(
        DataSetSource source, List<IReadOnlyList<object?>> rows, List<string> folders, IReadOnlyList<int> chosen,
        string destination, IProgress<DataSetExportProgress>? progress, CancellationToken cancellationToken)
    {
        // written counts only the passes that were saved. done is reported before each pass, so
        // the first of 5 shows as 0 of 5.
        var problems = new List<string>();
        var written = 0;
        var done = 0;
        foreach (var index in chosen)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var name = PassName(rows[index]);
            progress?.Report(new DataSetExportProgress(name, done++, chosen.Count));
            var path = DataSetExporter.UniquePath(destination, name, ".pkpass");
            // The pass is written under this temporary name and renamed only once it is complete,
            // so a cut-short file never carries the .pkpass name.
            var partial = path + ".valdetec-partial";
            try
            {
                var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                await using (file.ConfigureAwait(false))
                {
                    await WritePassAsync(source, folders[index], file, cancellationToken).ConfigureAwait(false);
                }
                // The move comes after the await using block, so the stream has already been
                // disposed when the file is renamed.
                File.Move(partial, path);
                written++;
            }
            catch (BackupException problem)
            {
                // Only a BackupException is recorded before the loop moves on. Any other
                // exception, cancellation included, removes the partial file and ends the whole
                // save.
                TryDelete(partial);
                problems.Add($"{name}: {problem.Message}");
            }
            catch
            {
                TryDelete(partial);
                throw;
            }
        }
        return new DataSetSelectionResult(destination, written, problems);
    }

    private static async Task WriteAllAsync(
        DataSetSource source, List<IReadOnlyList<object?>> rows, List<string> folders, Stream stream,
        CancellationToken cancellationToken)
    {
        // leaveOpen leaves the caller's stream open after the archive is disposed.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true, Encoding.UTF8);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < rows.Count; index++)
        {
            var name = DataSetExporter.SafeName(PassName(rows[index]));
            var pass = name + ".pkpass";
            // Names are compared ignoring case. A second "Acme Card.pkpass" becomes "Acme Card
            // (2).pkpass", and a third becomes "Acme Card (3).pkpass".
            for (var copy = 2; !names.Add(pass); copy++)
            {
                pass = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{name} ({copy}).pkpass");
            }
            // Each pass is built in memory, then stored in the .zip as it is: a .pkpass is already
            // compressed.
            using var passFile = new MemoryStream();
            // Nothing here catches a BackupException, so a single pass that cannot be built ends
            // the whole zip.
            await WritePassAsync(source, folders[index], passFile, cancellationToken).ConfigureAwait(false);
            var entry = await archive.CreateEntry(pass, CompressionLevel.NoCompression).OpenAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (entry.ConfigureAwait(false))
            {
                // Rewinds the stream, because WritePassAsync leaves it positioned at the end.
                passFile.Position = 0;
                await passFile.CopyToAsync(entry, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    // One pass's folder, zipped into a .pkpass: each file under its path inside the folder, unchanged.
    private static async Task WritePassAsync(DataSetSource source, string folder, Stream stream, CancellationToken cancellationToken)
    {
        var files = await source.ListFilesAsync(Home, folder, cancellationToken).ConfigureAwait(false);
        if (files.Count == 0)
        {
            // An empty folder listing is reported as a BackupException, which SaveAsync records
            // per pass instead of stopping.
            throw new BackupException("The pass's files are not in this backup.");
        }

        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true, Encoding.UTF8);
        // Sorting by path makes the order of entries inside the pass the same on every export.
        foreach (var file in files.OrderBy(file => file.RelativePath, StringComparer.Ordinal))
        {
            // Drops the folder and its slash, so "Library/Passes/a.pkpass/en.lproj/pass.strings"
            // becomes "en.lproj/pass.strings".
            var inside = file.RelativePath[(folder.Length + 1)..];
            // No empty, "." or ".." part, so that no entry climbs out of the pass.
            if (inside.Split('/').Any(part => part is "" or "." or ".."))
            {
                continue;
            }
            // A null result from the capped read is treated as the file being too large, and it
            // fails the whole pass.
            var bytes = await source.ReadBytesAsync(file, MaxPassFileBytes, cancellationToken).ConfigureAwait(false)
                        ?? throw new BackupException($"'{file.Name}' in a pass is larger than a pass's file should be.");
            // The bytes go in as read; only the compression of the zip entry is chosen here.
            var entry = await archive.CreateEntry(inside, CompressionLevel.Optimal).OpenAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (entry.ConfigureAwait(false))
            {
                await entry.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Joins issuer and pass name with a space, leaving out blank parts and a repeated part. "Acme"
    /// and "Acme" give "Acme", and two blanks give "Pass".
    /// </summary>
    private static string PassName(IReadOnlyList<object?> row) => string.Join(" ",
        new[] { row[0] as string, row[1] as string }.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct(StringComparer.Ordinal))
        is { Length: > 0 } name
            ? name
            : "Pass";

    /// <summary>
    /// Swallows only I/O and permission errors, so any other failure still surfaces.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // A leftover partial file is not worth failing over.
        }
    }
}
