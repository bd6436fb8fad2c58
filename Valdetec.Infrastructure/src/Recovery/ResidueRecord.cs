namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// A record reconstructed from freed database content: the values of a row whose entry is gone
/// from the table's B-tree but whose bytes survive on a page.
/// </summary>
/// <param name="Table">The table the record belonged to.</param>
/// <param name="RowId">The row identifier, when the table preserves one; <c>null</c> otherwise.</param>
/// <param name="Values">
/// The decoded values, one per <see cref="DecodedColumns"/>; SQL <c>NULL</c> is
/// <see cref="DBNull.Value"/>.
/// </param>
/// <param name="DecodedColumns">
/// How many leading columns were actually recovered — less than the table's width when the
/// record's bytes ended early at a page boundary.
/// </param>
/// <param name="IsComplete">
/// <c>true</c> when every column in <see cref="DecodedColumns"/> is trustworthy: no length
/// mismatch, no type the column's affinity could not have held, and the record's bytes were all
/// present on the page. Incomplete records are still returned — the parser's evidence weighting
/// decides what they are worth (spec 3.7.1) — but the caller is told they need corroboration.
/// </param>
/// <param name="Origin">Which part of the page the record was found in.</param>
/// <param name="PageNumber">The page number it was found on.</param>
public sealed record ResidueRecord(
    ResidueTable Table, long? RowId, IReadOnlyList<object?> Values, int DecodedColumns,
    bool IsComplete, ResidueOrigin Origin, int PageNumber);
