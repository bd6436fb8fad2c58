using Valdetec.Core.Manifest;

namespace Valdetec.Core.Catalog;

/// <summary>
/// One row of the table of contents: a domain folder or a leaf file. Directories are
/// implied by leaf paths (the manifest carries no directory entries), so the tree is
/// synthesized.
/// </summary>
public sealed record BackupEntry(
    long Id,
    long ParentId,
    string Name,
    NodeKind Kind,
    string Domain,
    string RelativePath,
    FileId? FileId,
    long Size,
    DateTimeOffset? Modified,
    int ChildCount,
    long FileCount,
    bool HasKey,
    uint ProtectionClass,
    uint Mode)
{
    /// <summary>True on folders and domain roots, anything that has children.</summary>
    public bool IsContainer => Kind <= NodeKind.SynthesizedDirectory;
    /// <summary>
    /// Symlinks count as leaves alongside files. IsContainer depends on NodeKind ordering, so
    /// reordering that enum changes it.
    /// </summary>
    public bool IsLeaf => Kind is NodeKind.File or NodeKind.Symlink;
}
