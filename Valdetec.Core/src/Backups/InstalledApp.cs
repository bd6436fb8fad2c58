namespace Valdetec.Core.Backups;

/// <summary>
/// One installed user app, enumerated from the backup's manifest.
/// An empty <see cref="IconBytes"/> means no icon data is available.
/// </summary>
public sealed record InstalledApp(
    string BundleId,
    string DisplayName,
    string ShortVersion,
    string Version,
    ReadOnlyMemory<byte> IconBytes = default)
{
    /// <summary>The app's bundle identifier (e.g. "com.example.app").</summary>
    public string BundleId { get; init; } = BundleId;

    /// <summary>Human-readable display name.</summary>
    public string DisplayName { get; init; } = DisplayName;

    /// <summary>Short user-facing version string (<c>CFBundleShortVersionString</c>).</summary>
    public string ShortVersion { get; init; } = ShortVersion;

    /// <summary>Build number (<c>CFBundleVersion</c>).</summary>
    public string Version { get; init; } = Version;

    /// <summary>
    /// Raw PNG data for the app icon. Empty when the backup didn't
    /// carry icon data for this app.
    /// </summary>
    public ReadOnlyMemory<byte> IconBytes { get; init; } = IconBytes;

    /// <summary>Convenience: the bundle's human-facing label, preferring DisplayName.</summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? BundleId : DisplayName;

    /// <summary>Whether <see cref="IconBytes"/> carries real icon data.</summary>
    public bool HasIcon => !IconBytes.IsEmpty;
}
