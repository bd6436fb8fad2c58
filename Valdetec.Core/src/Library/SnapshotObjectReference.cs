/*
 * Identifies one object by domain and relative path, with hash, length and optional modification
 * time.
 */
namespace Valdetec.Core.Library;

public sealed record SnapshotObjectReference(
    string Domain,
    string RelativePath,
    string Sha256,
    long Length,
    DateTimeOffset? ModifiedAt = null);
