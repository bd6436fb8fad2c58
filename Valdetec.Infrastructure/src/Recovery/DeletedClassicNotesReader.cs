/*
 * Recovers deleted notes from the legacy notes database by scanning residue records for the ZNOTE
 * and ZNOTEBODY tables. It first builds trimmed table shapes from the live schema and scans once
 * for both tables. It then collects deleted body text keyed by the note row that owns it. Deleted
 * notes come back with their body when a row id matches an owner key, otherwise with their title
 * and summary. Bodies that no note claimed follow as separate undated items, and records that
 * match a live row or repeat a title-and-time pair are dropped.
 */
using System.Security.Cryptography;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>Deleted classic notes.</summary>
internal sealed class DeletedClassicNotesReader : DeletedRowReader
{
    /// <summary>ZNOTE column 9.</summary>
    private const int MinimumNoteColumns = 10;

    /// <summary>ZNOTEBODY column 4.</summary>
    private const int MinimumBodyColumns = 5;

    /// <inheritdoc />
    public override KnownDatabase Database => KnownDatabases.NotesLegacy;

    /// <inheritdoc />
    public override async Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection, string databasePath, CancellationToken cancellationToken)
    {
        ResidueTable? notes = await ResidueTable.ReadAsync(connection, "ZNOTE", cancellationToken: cancellationToken).ConfigureAwait(false);
        ResidueTable? bodies = await ResidueTable.ReadAsync(connection, "ZNOTEBODY", cancellationToken: cancellationToken).ConfigureAwait(false);

        var tables = new List<ResidueTable>();

        int title = -1;
        int summary = -1;
        int created = -1;
        int modified = -1;
        ResidueTable? noteTable = null;
        // Notes are searched only when the table reaches the column minimum and column 0 is the
        // row-id alias; a missing ZTITLE or ZCREATIONDATE also skips them.
        if (notes is { Columns.Count: >= MinimumNoteColumns } && notes.Columns[0].IsRowIdAlias)
        {
            title = notes.IndexOf("ZTITLE");
            summary = notes.IndexOf("ZSUMMARY");
            created = notes.IndexOf("ZCREATIONDATE");
            modified = notes.IndexOf("ZMODIFICATIONDATE");
            if (title >= 0 && created >= 0)
            {
                // The last argument is one past the highest index among title, creation date and
                // 9; for example, title at 5 and creation at 7 gives max(7, 9) + 1 = 10.
                noteTable = new ResidueTable(notes.Name, notes.Columns, Math.Max(Math.Max(title, created), 9) + 1);
                tables.Add(noteTable);
            }
        }

        int owner = -1;
        int content = -1;
        ResidueTable? bodyTable = null;
        if (bodies is { Columns.Count: >= MinimumBodyColumns } && bodies.Columns[0].IsRowIdAlias)
        {
            owner = bodies.IndexOf("ZOWNER");
            content = bodies.IndexOf("ZCONTENT");
            if (content >= 0)
            {
                // When ZOWNER is absent, owner stays -1 and the count rests on content alone;
                // Integer then yields null, so such bodies are only listed as loose.
                bodyTable = new ResidueTable(bodies.Name, bodies.Columns, Math.Max(owner, content) + 1);
                tables.Add(bodyTable);
            }
        }

        // Neither table had a usable shape, so there is nothing to scan.
        if (tables.Count == 0)
        {
            return [];
        }

        // One scan covers both tables, with a filter that accepts every candidate, and the
        // synchronous scan runs on the thread pool.
        IReadOnlyList<ResidueRecord> records = await Task.Run(
            () => SqliteResidueScanner.Scan(
                databasePath, tables, static _ => true, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Recovered body text, by the note row it belongs to.
        var byOwner = new Dictionary<long, string>();

        // Every recovered body, listed on its own when no recovered note took its text.
        var loose = new List<(ResidueRecord Record, string Text)>();

        foreach (ResidueRecord record in records.Where(record => record.Table == bodyTable))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string? stored = Text(record, content);
            // A record with no text in ZCONTENT is dropped like a live one; otherwise the live
            // check compares only the content column.
            bool live = stored is null || await LiveRows.ExistsAsync(connection, record, [content], cancellationToken).ConfigureAwait(false);
            if (live)
            {
                continue;
            }

            string text = ClassicNoteText.FromStoredBody(stored);
            long? key = Integer(record, owner);
            if (key is > 0)
            {
                // TryAdd keeps the first body seen for an owner, while any later body for that
                // note still reaches the loose list.
                byOwner.TryAdd(key.Value, text);
            }

            // Every deleted body is added here, even those keyed to a note; the final loop drops
            // the ones a note already showed by comparing text.
            loose.Add((record, text));
        }

        var items = new List<RecoveredItem>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        var titles = new HashSet<(string Title, DateTimeOffset? When)>();
        // Records with a row id are ordered first, so when a title-and-time pair repeats, the copy
        // that can be linked to a body is the one kept.
        foreach (ResidueRecord record in records.Where(record => record.Table == noteTable).OrderByDescending(static record => record.RowId.HasValue))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With a row id, the live check compares column 0, the row-id alias; without one, it
            // falls back to the title and creation date.
            IReadOnlyList<int> probe = record.RowId.HasValue ? [0] : [title, created];
            string name = Text(record, title) ?? string.Empty;
            DateTimeOffset? when = When(record, modified) ?? When(record, created);
            if (await LiveRows.ExistsAsync(connection, record, probe, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            if (!titles.Add((name, when)))
            {
                continue;
            }

            string? id = record.RowId is { } rowId && byOwner.TryGetValue(rowId, out string? found) ? found : null;
            if (id is not null)
            {
                used.Add(id);
            }

            // Without a body, the text is the title, followed by the summary on a new line when
            // the summary is non-empty; the item counts as complete only when the record was
            // complete and a body was attached.
            items.Add(new RecoveredItem(
                RecoveredKind.Note,
                when,
                Who: string.Empty,
                Text: id
                    ?? (Text(record, summary) is { Length: > 0 } summaryText ? $"{name}\n{summaryText}" : name),
                Detail: id is null
                    ? "Title and preview only; the note's full text was not recovered"
                    : "Note text",
                IsComplete: record.IsComplete && id is not null,
                From: From(record.Origin)));
        }

        foreach ((ResidueRecord record, string text) in loose)
        {
            // The used set holds body texts already shown under a note, and the same Add also
            // collapses identical loose bodies.
            if (!used.Add(text))
            {
                continue;
            }

            items.Add(new RecoveredItem(
                RecoveredKind.Note, null, Who: string.Empty, Text: text,
                Detail: "Note text; its title and date were not recovered",
                IsComplete: record.IsComplete, From: From(record.Origin)));
        }

        return items;
    }

    /// <summary>Converts seconds since 2001-01-01 in UTC into an offset.</summary>
    /// <remarks>Accepts 2007 through 2099 and rejects 1970.</remarks>
    private static DateTimeOffset? When(ResidueRecord record, int column)
    {
        if (Number(record, column) is not { } value
            || SimpleCategoryDatabase.AppleSeconds(value) is not { } date)
        {
            return null;
        }

        int year = date.Year;
        // The upper bound is exclusive, so a date in 2100 yields null.
        return year >= 2007 && year < 2100 ? date : null;
    }
}
