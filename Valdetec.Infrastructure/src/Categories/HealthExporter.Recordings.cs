/*
 * Exports two kinds of records from an SQLite health database: electrocardiogram recordings become
 * CSV files written to a folder and copied into a zip archive, and signed clinical records become
 * card files with optional JSON contents plus an index CSV. Both methods first check that their
 * source table exists and return zero if it does not. Each reads all matching rows into memory
 * inside a try block that turns a SqliteException into a zero count, and only then writes files,
 * so a failed query writes nothing. Each returns the number of items exported.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

internal sealed partial class HealthExporter
{
    /// <summary>
    /// Rows whose payload HealthPayloads.Recording cannot decode (it returns null) are skipped and
    /// not counted.
    /// </summary>
    private async Task<int> ExportElectrocardiogramsAsync(
        SqliteConnection connection, string folder, ZipArchive archive, CancellationToken cancellationToken)
    {
        if (!
            await SimpleCategoryDatabase.TableExistsAsync(
                connection, "ecg_samples").ConfigureAwait(false))
        {
            return 0;
        }

        var files = new List<(string Name, byte[] Contents)>();
        // Names are compared ignoring case, so two names differing only in case count as a
        // collision and get renumbered.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        // The left join leaves provenance columns null when no provenance row matches; those nulls
        // become empty strings below. Ordering by start date makes suffix numbers follow time
        // order.
        command.CommandText =
            """
            SELECT s.start_date, e.private_classification, e.symptoms_status, e.voltage_payload, p.source_version, p.origin_product_type
            FROM ecg_samples e
            JOIN samples s ON s.data_id = e.data_id
            JOIN objects o ON o.data_id = e.data_id
            LEFT JOIN data_provenances p ON p.ROWID = o.provenance
            WHERE s.data_type = $type AND o.type IS NOT 2 AND s.start_date IS NOT NULL AND e.voltage_payload IS NOT NULL
            ORDER BY s.start_date
            """;
        command.Parameters.AddWithValue("$type", HeartRecordingType);
        try
        {
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var values = HealthPayloads.Recording(reader.GetFieldValue<byte[]>(3));
                    if (values is null)
                    {
                        continue;
                    }

                    var seconds = reader.GetDouble(0);
                    var stem = "ecg_" + Local(seconds).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var name = $"{stem}.csv";
                    // With three recordings on the same local day, the first is ecg_<day>.csv, the
                    // second fails the Add and becomes ecg_<day>_1.csv, and the third fails twice
                    // and ends as ecg_<day>_2.csv.
                    for (var number = 1; !names.Add(name); number++)
                    {
                        name = string.Create(CultureInfo.InvariantCulture, $"{stem}_{number}.csv");
                    }

                    // Null classification or symptom columns are passed as 0.
                    files.Add((name, RecordingFile(
                        values, seconds, reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                        reader.IsDBNull(2) ? 0 : reader.GetInt64(2),
                        reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                        reader.IsDBNull(5) ? string.Empty : reader.GetString(5))));
                }
            }
        }
        catch (SqliteException)
        {
            // Rows gathered before the failure are discarded, and no file has been written yet.
            return 0;
        }

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The folder is created only once there is at least one file to write; repeat calls do
            // nothing when it exists.
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(
                Path.Combine(folder, file.Name), file.Contents, cancellationToken).ConfigureAwait(false);
            await AddEntryAsync(
                archive, $"apple_health_export/electrocardiograms/{file.Name}",
                file.Contents, cancellationToken).ConfigureAwait(false);
        }

        return files.Count;
    }

    private async Task<int> ExportHealthCardsAsync(
        SqliteConnection connection, string folder, CancellationToken cancellationToken)
    {
        if (!
            await SimpleCategoryDatabase.TableExistsAsync(
                connection, "original_signed_clinical_data_records").ConfigureAwait(false))
        {
            return 0;
        }

        // Received stays null when the column is null, and the index then leaves that cell empty.
        var cards = new List<(string Content, string Issuer, string Type, double? Received)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT raw_content, issuer_identifier, type, received_date FROM original_signed_clinical_data_records WHERE deleted = 0 AND raw_content IS NOT NULL ORDER BY ROWID";
            try
            {
                var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The content is kept only if it is non-empty, uses only letters, digits,
                        // '-', '.' and '_', and has exactly two dots. For example, "ab.cd.ef"
                        // passes, while "ab.cd" or "ab cd.e.f" is dropped.
                        var raw = Encoding.ASCII.GetString(reader.GetFieldValue<byte[]>(0)).Trim();
                        if (raw.Length > 0 &&
                            raw.All(static character => char.IsAsciiLetterOrDigit(character)
                                || character is '-' or '.' or '_') &&
                            raw.Count(static character => character == '.') == 2)
                        {
                            cards.Add((raw,
                                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                reader.IsDBNull(3) ? null : reader.GetDouble(3)));
                        }
                    }
                }
            }
            catch (SqliteException)
            {
                return 0;
            }
        }

        // When no record passes the check, neither the folder nor the index is created.
        if (cards.Count == 0)
        {
            return 0;
        }

        Directory.CreateDirectory(folder);
        var index = new StringBuilder("Card file,Contents file,Issuer,Kind,Received\n");
        // Numbering is 1-based with three digits, so the seventh card is health-card-007. Beyond
        // 999 the number simply grows wider.
        for (var number = 1; number <= cards.Count; number++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (raw, issuer, kind, received) = cards[number - 1];
            var stem = string.Create(
                CultureInfo.InvariantCulture, $"health-card-{number:000}");
            // The character check above rules out quotes and backslashes, so raw can be placed
            // inside the JSON string without escaping.
            await File.WriteAllTextAsync(
                Path.Combine(folder, stem + ".smart-health-card"),
                $"{{\"verifiableCredential\":[\"{raw}\"]}}",
                Utf8NoMark,
                cancellationToken).ConfigureAwait(false);
            // When SignedContents returns null, no JSON file is written and the index's contents
            // column stays empty.
            var signedContents = SignedContents(raw);
            if (signedContents is not null)
            {
                await File.WriteAllBytesAsync(
                    Path.Combine(folder, stem + ".json"), signedContents, cancellationToken).ConfigureAwait(false);
            }

            // Each index row has five Csv-formatted fields separated by commas and ends with a
            // newline.
            Csv(index, stem + ".smart-health-card").Append(',');
            Csv(index, signedContents is null ? string.Empty : stem + ".json").Append(',');
            Csv(index, issuer).Append(',');
            Csv(index, kind).Append(',');
            Csv(index, received is { } value ? Date(value) : string.Empty).Append('\n');
        }

        // The index is written with Utf8WithMark, while the card files use Utf8NoMark.
        await File.WriteAllTextAsync(
            Path.Combine(folder, "Index.csv"), index.ToString(), Utf8WithMark,
            cancellationToken).ConfigureAwait(false);
        // The count includes cards that got no JSON contents file.
        return cards.Count;
    }
}
