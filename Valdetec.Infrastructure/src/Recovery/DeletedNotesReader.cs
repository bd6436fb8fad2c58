/*
 * Recovers deleted note text from residue of the ZICNOTEDATA table. It checks the declared schema,
 * scans the database file for stale rows, and keeps only rows whose ZDATA blob decodes to
 * non-blank text. Those rows are then deduplicated, and any that still match a live row are
 * dropped. The scan's filter callback stores each decoded body keyed by record object, and the
 * later loop reads the body back by that same object.
 */
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

internal sealed class DeletedNotesReader : DeletedRowReader
{
    private const int MinimumTableColumns = 4;

    public override KnownDatabase Database => KnownDatabases.Notes;

    public override async Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection,
        string databasePath,
        CancellationToken cancellationToken)
    {
        // Every column this reader reads is found by name, so a version that reorders the
        // declaration cannot redirect them to another column.
        var found = await ResidueTable
            .ReadAsync(connection, "ZICNOTEDATA", cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Without at least four declared columns and a genuine rowid alias in column 0, nothing is
        // reported.
        if (found is null || found.Columns.Count < MinimumTableColumns || !found.Columns[0].IsRowIdAlias)
        {
            return Array.Empty<RecoveredItem>();
        }

        var data = found.IndexOf("ZDATA");
        var note = found.IndexOf("ZNOTE");
        if (data < 0)
        {
            return Array.Empty<RecoveredItem>();
        }

        // When ZNOTE is absent its index is -1, so the width falls back to ZDATA's index plus one.
        var table = new ResidueTable(found.Name, found.Columns, Math.Max(data, note) + 1);
        var bodies = new Dictionary<ResidueRecord, string>(ReferenceEqualityComparer.Instance);
        var records = await Task.Run(() => SqliteResidueScanner.Scan(
            databasePath, new[] { table }, record =>
            {
                var blob = Bytes(record, data);
                // Blobs of 16 bytes or fewer are rejected before any decoding is attempted.
                if (blob is null
                    || blob.Length <= 16
                    || !AppleNoteBodyDecoder.TryDecode(blob, out var body)
                    || string.IsNullOrWhiteSpace(body))
                {
                    return false;
                }

                bodies[record] = body;
                return true;
            }, cancellationToken), cancellationToken).ConfigureAwait(false);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<RecoveredItem>();
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var body = bodies[record];
            // The body is added to the seen set before the live check, so when one copy matches a
            // live row, later copies with the same text are skipped too.
            if (!seen.Add(body) || await LiveRows.ExistsAsync(connection, record, [data], cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            items.Add(new RecoveredItem(
                RecoveredKind.Note,
                null,
                string.Empty,
                body,
                "Note text; its date was kept elsewhere and was not recovered",
                record.IsComplete,
                From(record.Origin)));
        }

        return items;
    }
}
