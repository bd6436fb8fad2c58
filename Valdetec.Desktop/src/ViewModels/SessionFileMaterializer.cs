using Valdetec.Core.Catalog;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Copies one file out of the open backup into the session's scratch folder, so it can be shown on
/// this computer; the copy goes when the session's scratch folder does. Names of kinds that can run
/// a program when opened are refused, whatever the file holds.
/// </summary>
internal static class SessionFileMaterializer
{
    private static readonly HashSet<string> Runnable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".cpl", ".dll", ".sys",
        ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk", ".url",
        ".reg", ".jar", ".sh", ".command", ".app", ".appimage", ".desktop",
    };

    /// <summary>False for a name whose kind opens by running something.</summary>
    public static bool IsSafeToOpen(string name) =>
        !string.IsNullOrWhiteSpace(name) && !Runnable.Contains(Path.GetExtension(name.Trim().TrimEnd('.')));

    /// <summary>The sentence that turns down opening <paramref name="name"/>, with what to do instead.</summary>
    public static string RefusalText(string name, string instead) =>
        $"{name} is not opened here, because files of its kind can run programs. {instead}.";

    /// <summary>Copies the entry and returns the copy's path, named <paramref name="name"/>.</summary>
    public static async Task<string> CopyAsync(BackupSession session, BackupEntry entry, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(entry);
        string folder = Path.Combine(session.ScratchDirectory, "opened", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Path.GetFileName(name));
        try
        {
            await using Stream source = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            await using FileStream target = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Directory.Delete(folder, recursive: true);
            throw;
        }

        if (entry.Modified is { } modified)
        {
            File.SetLastWriteTimeUtc(path, modified.UtcDateTime);
        }

        return path;
    }
}
