/*
 * Recovers an app's light or dark theme from its backed-up preference property list. ReadAsync
 * looks up the path "Library/Preferences/<bundle>.plist" once in each distinct container domain
 * through the catalog. It keeps entries of 1 byte to 4 MiB and reads them in domain-then-path
 * order through ReadOneAsync, which parses the whole file and lets the first known style key
 * decide. Decode maps that key's value. A theme is returned only when every file that decoded
 * agrees on it.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Valdetec.Core.Errors;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Plist;

namespace Valdetec.Desktop.Services;

// A theme recovered from an app's preference file, with the key it was read from.
internal sealed record MessengerRecoveredTheme(ExperienceTheme Theme, string PreferenceKey);

// Reads the app's preference property lists across its containers and returns a
// theme only when every readable source agrees.
internal sealed class MessengerThemePreferenceReader(IBackupCatalog catalog, IBackupFileSystem files)
{
    /// <summary>
    /// Checked in this order, and the first key present in a file decides that file even when its
    /// value cannot be decoded.
    /// </summary>
    private static readonly string[] PreferenceKeys =
    [
        "UIUserInterfaceStyle",
        "UserInterfaceStyle",
        "AppleInterfaceStyle",
    ];
    /// <summary>
    /// Equal to 4 MiB, which also keeps the size within int range for the cast in ReadOneAsync.
    /// </summary>
    private const long MaximumPreferenceBytes = 4L * 1024 * 1024;

    public async Task<MessengerRecoveredTheme?> ReadAsync(
        string bundleIdentifier,
        IReadOnlyList<MessengerContainer> containers,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleIdentifier);
        ArgumentNullException.ThrowIfNull(containers);
        if (containers.Count == 0) return null;
        string relativePath = $"Library/Preferences/{bundleIdentifier}.plist";

        // Each container domain is looked up once; duplicate domains are collapsed.
        var candidates = new List<BackupEntry>(containers.Count);
        foreach (string domain in containers.Select(container => container.Domain).Distinct(StringComparer.Ordinal))
        {
            BackupEntry? entry = await catalog.FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false);
            if (entry is not null) candidates.Add(entry);
        }

        // Empty or oversized files are skipped; sources that disagree yield no theme.
        var recovered = new List<MessengerRecoveredTheme>();
        // The ordinal sort fixes which file is read first, and so which PreferenceKey is reported
        // when several files agree.
        foreach (BackupEntry entry in candidates
            .Where(entry => entry.Size is > 0 and <= MaximumPreferenceBytes)
            .OrderBy(entry => entry.Domain, StringComparer.Ordinal)
            .ThenBy(entry => entry.RelativePath, StringComparer.Ordinal))
        {
            MessengerRecoveredTheme? value = await ReadOneAsync(entry, cancellationToken).ConfigureAwait(false);
            if (value is not null) recovered.Add(value);
        }

        ExperienceTheme[] themes = recovered.Select(value => value.Theme).Distinct().ToArray();
        // Files that fail to read or decode are not counted as disagreeing. For example, Dark and
        // Dark give one distinct theme and the first matching record is returned, Dark and Light
        // give null, and no decoded files give null.
        return themes.Length == 1 ? recovered.First(value => value.Theme == themes[0]) : null;
    }

    private async Task<MessengerRecoveredTheme?> ReadOneAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        Stream stream = await files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        await using (stream)
        {
            // The buffer is sized from the catalog's recorded size, so a stream shorter than that
            // throws EndOfStreamException and the file is skipped.
            byte[] data = new byte[checked((int)entry.Size)];
            try { await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false); }
            catch (EndOfStreamException) { return null; }

            PlistValue value;
            // A malformed property list yields no theme for this file rather than failing the
            // whole read.
            try { value = PlistDocumentReader.Read(data, null, entry.RelativePath); }
            catch (BackupFormatException) { return null; }
            if (value is not PlistDict root) return null;

            foreach (string key in PreferenceKeys)
            {
                if (root.Items.TryGetValue(key, out PlistValue? raw))
                {
                    if (Decode(raw) is { } theme)
                        return new MessengerRecoveredTheme(theme, key);
                    // A present key with an unrecognised value ends the search, so later keys are
                    // not consulted.
                    return null;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Accepts the integers 1 and 2 and the strings "light" and "dark" in any case. Every other
    /// value, including 0, gives null.
    /// </summary>
    private static ExperienceTheme? Decode(PlistValue value) => value switch
    {
        PlistInteger { Value: 1 } => ExperienceTheme.Light,
        PlistInteger { Value: 2 } => ExperienceTheme.Dark,
        PlistString text when text.Value.Equals("light", StringComparison.OrdinalIgnoreCase) => ExperienceTheme.Light,
        PlistString text when text.Value.Equals("dark", StringComparison.OrdinalIgnoreCase) => ExperienceTheme.Dark,
        _ => null
    };
}
