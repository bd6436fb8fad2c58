using System.Collections.Generic;

namespace Valdetec.Core.Library;

/// <summary>
/// Represents a bounded set of snapshots returned by cursor paging.
/// </summary>
/// <param name="Items">The snapshots returned for this page.</param>
/// <param name="NextCursor">The opaque cursor for the next page, or null when no additional snapshots remain.</param>
public sealed record SnapshotPage(
    IReadOnlyList<SnapshotDescriptor> Items,
    string? NextCursor);
