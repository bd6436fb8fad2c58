using System.Linq;
using System.Security.Cryptography;

namespace Valdetec.Core.Library;

/// <summary>
/// Represents a request to finalize an already-created source directory snapshot.
/// </summary>
/// <param name="Registration">The registered snapshot identity and compatibility data.</param>
/// <param name="SourceDirectory">The source directory containing the snapshot payload.</param>
/// <param name="PreserveSource">Whether the finalizer may keep the source tree instead of deleting it after sealing.</param>
public sealed record SnapshotFinalizationRequest(
    SnapshotRegistration Registration,
    string SourceDirectory,
    bool PreserveSource = true);

/// <summary>
/// Represents a successfully finalized snapshot and its object-store accounting.
/// </summary>
/// <param name="Snapshot">The logical snapshot descriptor recorded in the catalog.</param>
/// <param name="BytesRead">The total file bytes read from the source tree.</param>
/// <param name="NewObjectBytes">The bytes written for objects newly added to the store.</param>
/// <param name="ReusedObjectBytes">The bytes reused from existing objects.</param>
/// <param name="UnchangedBytes">The bytes linked directly from a prior active snapshot without rereading or rewriting them.</param>
public sealed record SnapshotFinalizationResult(
    SnapshotDescriptor Snapshot,
    long BytesRead,
    long NewObjectBytes,
    long ReusedObjectBytes,
    long UnchangedBytes = 0);
