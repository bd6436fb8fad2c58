namespace Valdetec.Desktop.Services;

/// <summary>What a check for a newer version found.</summary>
/// <param name="Package">The newer version, when <paramref name="State"/> is Available.</param>
public sealed record UpdateCheckResult(UpdateCheckState State, string CurrentVersion, UpdatePackage? Package = null);

/// <summary>A signed, verified newer version, ready to download.</summary>
/// <param name="Sha256">The package's SHA-256, 32 bytes.</param>
public sealed record UpdatePackage(
    string Version,
    DateTimeOffset PublishedAt,
    Uri PackageUri,
    long SizeBytes,
    ReadOnlyMemory<byte> Sha256,
    Uri? ReleaseNotesUri);

public readonly record struct UpdateDownloadProgress(long BytesReceived, long TotalBytes);
