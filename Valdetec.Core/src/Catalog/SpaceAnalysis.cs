namespace Valdetec.Core.Catalog;

/// <summary>
/// What a backup takes up: how many files and bytes it holds, its biggest files, and how much of it each extension accounts for.
/// </summary>
public sealed record SpaceAnalysis(
    long ScopeId,
    long Files,
    long Bytes,
    IReadOnlyList<BackupEntry> LargestFiles,
    IReadOnlyList<ExtensionTotal> Extensions);

/// <summary>How much of a backup is one kind of data.</summary>
public sealed record FileKindTotal(FileKind Kind, long Bytes, long Files);
