using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Backups;

namespace Valdetec.Infrastructure.Index;

/// <summary>
/// Canonical backup fingerprint.
/// Stable for an unchanged input, changes when the path, the manifest size or last-write,
/// the snapshot id, the backup date, the manifest version or the encryption flag changes.
/// </summary>
public static class Fingerprint
{
    /// <summary>Length of the short form.</summary>
    public const int ShortLength = 16;

    /// <summary>The full fingerprint: a lowercase SHA-256 hex digest.</summary>
    public static string Compute(BackupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // Resolving to a full path and trimming any trailing separator makes relative and
        // slash-terminated forms of one folder give the same key.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(descriptor.Location.Root));
        // These volumes are case insensitive, so casing must not change the key.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            root = root.ToUpperInvariant();
        }

        // Invariant culture keeps the numbers identical across locales. Missing values become "-"
        // or 0, and an unknown encryption state counts as encrypted (1).
        var input = string.Create(
            CultureInfo.InvariantCulture,
            $"v{2}\r\n" + // bumped if the recipe itself changes
            $"{root}\r\n" +
            $"{descriptor.ManifestDbLength}\r\n" +
            $"{descriptor.ManifestDbLastWriteUtc.UtcTicks}\r\n" +
            $"{(descriptor.SnapshotUuid?.ToString("N", CultureInfo.InvariantCulture) ?? "-")}\r\n" +
            $"{descriptor.Date?.UtcTicks ?? 0}\r\n" +
            $"{descriptor.ManifestVersion ?? "-"}\r\n" +
            $"{(descriptor.IsEncrypted != false ? 1 : 0)}");

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    /// <summary>The short fingerprint: the first <see cref="ShortLength"/> hex characters.</summary>
    public static string Shorten(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        // Input no longer than ShortLength is returned unchanged.
        return fingerprint.Length <= ShortLength ? fingerprint : fingerprint[..ShortLength];
    }
}
