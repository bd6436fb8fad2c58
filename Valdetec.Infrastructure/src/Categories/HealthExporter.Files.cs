/*
 * Exports Health attachments from a SQLite database into a folder. It reads every attachment row,
 * joined to clinical-record metadata when the needed tables exist, fetches each encrypted archive
 * through fileReader, decrypts it and writes the plaintext under a unique file name. A row whose
 * bytes can't be fetched or decrypted, or whose length is wrong, is counted as missing and not
 * written. An Index.csv describing each written file is saved at the end, and the method returns
 * the written and missing counts.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

internal sealed partial class HealthExporter
{
    /// <summary>Writes downloadable Health documents into the export.</summary>
    public async Task<(int Files, int Missing)> ExportFilesAsync(
        SqliteConnection connection,
        string folder,
        CancellationToken cancellationToken)
    {
        // With no file reader or no attachments table there is nothing to export, so both counts
        // are zero.
        if (fileReader is null
            || !await SimpleCategoryDatabase.TableExistsAsync(connection, "attachments").ConfigureAwait(false))
            return (0, 0);
        // The metadata joins need all three tables. Without them, the plain query returns NULL in
        // the last four columns, so title, record, profile and local stay null and every file is
        // named "Attachment".
        bool localised =
            await SimpleCategoryDatabase.TableExistsAsync(connection, "medical_downloadable_attachments").ConfigureAwait(false)
                && await SimpleCategoryDatabase.TableExistsAsync(connection, "clinical_record_samples").ConfigureAwait(false)
                && await SimpleCategoryDatabase.TableExistsAsync(connection, "original_fhir_resources").ConfigureAwait(false);
        var rows = new List<(byte[] Id, string Kind, long Length,
            byte[]? Key, double? Created, string? Title, string? Record, string? Profile, string? Local)>();
        using (var query = connection.CreateCommand())
        {
            // LEFT JOINs keep attachments that have no matching record. ORDER BY ROWID fixes the
            // order, and that order decides which duplicate name gets a numeric suffix.
            query.CommandText = localised
                ? "SELECT a.identifier, a.type, a.size, a.encryption_key, a.creation_date, m.title, c.display_name, f.type, f.id\r\nFROM attachments a\r\nLEFT JOIN medical_downloadable_attachments m ON m.attachment_uuid = a.identifier\r\nLEFT JOIN objects o ON o.uuid = m.clinical_record_uuid AND o.type IS NOT 2\r\nLEFT JOIN clinical_record_samples c ON c.data_id = o.data_id\r\nLEFT JOIN original_fhir_resources f ON f.ROWID = c.original_fhir_resource_rowid\r\nORDER BY a.ROWID"
                : "SELECT identifier, type, size, encryption_key, creation_date, NULL, NULL, NULL, NULL FROM attachments ORDER BY ROWID";
            // A SqliteException while querying or reading ends the whole export with (0, 0) and
            // drops any rows already collected.
            try
            {
                SqliteDataReader reader = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        if (!reader.IsDBNull(0))
                        {
                            byte[] identifier = reader.GetFieldValue<byte[]>(0);
                            // Only 16-byte identifiers are kept, because each becomes a Guid
                            // below. A NULL size becomes -1, which later turns off the length
                            // check.
                            if (identifier is not null && identifier.Length == 16) rows.Add((
                                identifier, ReadStringOrNull(1) ?? string.Empty,
                                reader.IsDBNull(2) ? -1 : reader.GetInt64(2),
                                reader.IsDBNull(3) ? null : reader.GetFieldValue<byte[]>(3),
                                reader.IsDBNull(4) ? null : reader.GetDouble(4),
                                ReadStringOrNull(5), ReadStringOrNull(6), ReadStringOrNull(7), ReadStringOrNull(8)));
                        }

                    string? ReadStringOrNull(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
                }
            }
            catch (SqliteException) { return (0, 0); }
        }
        if (rows.Count == 0) return (0, 0);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var csv = new StringBuilder("File,Record,Title,Kind,Added,Record file\n");
        int files = 0, missing = 0;
        foreach ((byte[] id, string kind, long declared, byte[]? key, double? created, string? title, string? record,
            string? profile, string? local) in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With bigEndian true, the bytes appear in stored order, so bytes 00 01 02 03 ... give
            // "00010203-...".
            string recordId = new Guid(id, bigEndian: true).ToString().ToUpperInvariant();
            string archive = $"Health/Files/{recordId}";
            // A row without an encryption key is never fetched, so plain stays null and the row
            // counts as missing.
            byte[]? symmetricKey = key is not null ? SymmetricKey(key) : null;
            byte[]? bytes = symmetricKey is not null
                ? await fileReader!(archive, MaximumAttachmentBytes, cancellationToken).ConfigureAwait(false)
                : null;
            byte[]? plain = bytes is null ? null : AppleEncryptedArchive.Open(bytes, symmetricKey!,
                MaximumAttachmentBytes);
            // If the declared size is 1024 and 1000 bytes decrypt, the row is missing. A declared
            // size of -1 accepts any length.
            if (plain is null || declared >= 0 && plain.Length != declared) { missing++; continue; }
            // A descriptive name is used only when both the FHIR resource type and id are present.
            string? leaf = profile is null || local is null ? null : $"{FileSafe(profile)}-{FileSafe(local)}";
            string fileName = (leaf ?? "Attachment") + kind switch
            {
                "public.html" => ".html",
                "public.rtf" => ".rtf",
                "public.plain-text" => ".txt",
                "com.adobe.pdf" => ".pdf",
                "public.jpeg" => ".jpg",
                "public.png" => ".png",
                _ => ".bin",
            };
            // The set ignores case, so "X.pdf" and "x.PDF" collide. The second becomes "X-2.pdf",
            // the third "X-3.pdf", and the extension mapping is repeated for each candidate.
            for (int suffix = 2; !used.Add(fileName); suffix++)
                fileName = string.Create(CultureInfo.InvariantCulture, $"{leaf ?? "Attachment"}-{suffix}{
                    kind switch { "public.html" => ".html", "public.rtf" => ".rtf", "public.plain-text" => ".txt",
                        "com.adobe.pdf" => ".pdf", "public.jpeg" => ".jpg", "public.png" => ".png", _ => ".bin" }}");
            // The folder is created only once a file is about to be written.
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(Path.Combine(folder, fileName), plain, cancellationToken).ConfigureAwait(false);
            files++;
            // One CSV row is added per written file, in the header's column order. The last column
            // names the record's JSON file only when a descriptive name exists.
            Csv(csv, fileName).Append(',');
            Csv(csv, record ?? string.Empty).Append(',');
            Csv(csv, title ?? string.Empty).Append(',');
            Csv(csv, kind).Append(',');
            Csv(csv, created is { } value ? Date(value) : string.Empty).Append(',');
            Csv(csv, leaf is null ? string.Empty : leaf + ".json").Append('\n');
        }
        // The index is written only if at least one file was exported, using the Utf8WithMark
        // encoding.
        if (files > 0) await File.WriteAllTextAsync(Path.Combine(folder, "Index.csv"), csv.ToString(),
            Utf8WithMark, cancellationToken).ConfigureAwait(false);
        return (files, missing);
    }
}
