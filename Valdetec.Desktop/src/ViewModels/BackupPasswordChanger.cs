using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Valdetec.Core.Backups;
using Valdetec.Core.Keybag;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Plist;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Changes the password of an encrypted backup on disk. Only the keybag in Manifest.plist holds the
/// password: its class keys are re-wrapped under the new one (<see cref="KeybagRekey"/>), so every
/// file, and the file list, keep their own keys and are not rewritten. The Manifest.plist the backup
/// had is kept first in a folder of this program's own, which is what undoing puts back.
/// </summary>
public sealed partial class BackupPasswordChanger
{
    private const string KeptPattern = "Manifest *.plist";

    /// <summary>Re-locks the backup at <paramref name="location"/> under <paramref name="newPassword"/>.</summary>
    public async Task<BackupPasswordChange> ChangeAsync(BackupLocation location, string currentPassword, string newPassword,
        string keepOriginalsIn, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(location);
        byte[] original = await File.ReadAllBytesAsync(location.ManifestPlistPath, cancellationToken).ConfigureAwait(false);
        PlistValue manifest = PlistDocumentReader.Read(original, null, "Manifest.plist");
        if (manifest.Get("IsEncrypted").AsBool() != true)
        {
            return BackupPasswordChange.NotEncrypted.Instance;
        }

        if (manifest.Get("BackupKeyBag").AsData() is not { IsEmpty: false } keybag)
        {
            return new BackupPasswordChange.Unsupported("This backup's Manifest.plist holds no keybag.");
        }

        byte[] current = Encoding.UTF8.GetBytes(currentPassword);
        byte[] next = Encoding.UTF8.GetBytes(newPassword);
        byte[] currentKey = new byte[KeybagUnlocker.PasscodeKeyLength];
        byte[] nextKey = new byte[KeybagUnlocker.PasscodeKeyLength];
        KeybagRekeyResult result;
        try
        {
            result = await Task.Run(() => KeybagRekey.Rekey(keybag, current, next, currentKey, nextKey), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(current);
            CryptographicOperations.ZeroMemory(next);
            CryptographicOperations.ZeroMemory(currentKey);
            CryptographicOperations.ZeroMemory(nextKey);
        }

        if (result is KeybagRekeyResult.WrongPassword)
        {
            return BackupPasswordChange.WrongPassword.Instance;
        }

        if (result is not KeybagRekeyResult.Success rekeyed)
        {
            return new BackupPasswordChange.Unsupported("This backup's keys are not locked by its password.");
        }

        if (Patch(original, keybag, rekeyed.Keybag) is not { } changed
            || PlistDocumentReader.Read(changed, null, "Manifest.plist").Get("BackupKeyBag").AsData() is not { } written
            || !written.Span.SequenceEqual(rekeyed.Keybag))
        {
            return new BackupPasswordChange.Unsupported("Valdetec could not find the keybag in this backup's Manifest.plist.");
        }

        string folder = KeptFolder(location, keepOriginalsIn);
        Directory.CreateDirectory(folder);
        string kept = Path.Combine(folder, $"Manifest {DateTime.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}.plist");
        await File.WriteAllBytesAsync(kept, original, cancellationToken).ConfigureAwait(false);
        try
        {
            await ReplaceAsync(location.ManifestPlistPath, changed, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            File.Delete(kept);
            return new BackupPasswordChange.Failed("Valdetec could not write this backup's Manifest.plist, so nothing was changed: " + exception.Message);
        }

        return new BackupPasswordChange.Changed(kept);
    }

    /// <summary>
    /// The newest kept Manifest.plist of this backup that differs from the one it has now, or null
    /// when there is nothing to undo.
    /// </summary>
    public async Task<KeptManifest?> FindUndoableAsync(BackupLocation location, string keepOriginalsIn, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(location);
        string folder = KeptFolder(location, keepOriginalsIn);
        if (!Directory.Exists(folder) || !File.Exists(location.ManifestPlistPath))
        {
            return null;
        }

        byte[] now = await File.ReadAllBytesAsync(location.ManifestPlistPath, cancellationToken).ConfigureAwait(false);
        foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles(KeptPattern).OrderByDescending(file => file.Name, StringComparer.Ordinal))
        {
            byte[] kept = await File.ReadAllBytesAsync(file.FullName, cancellationToken).ConfigureAwait(false);
            if (!kept.AsSpan().SequenceEqual(now))
            {
                return new KeptManifest(file.FullName, file.CreationTimeUtc);
            }
        }

        return null;
    }

    /// <summary>Puts the kept Manifest.plist back and removes it from the kept folder; false leaves the backup as it was.</summary>
    public async Task<bool> RestoreOriginalAsync(BackupLocation location, string keptPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(location);
        try
        {
            byte[] kept = await File.ReadAllBytesAsync(keptPath, cancellationToken).ConfigureAwait(false);
            if (PlistDocumentReader.Read(kept, null, "Manifest.plist").Get("BackupKeyBag").AsData() is not { IsEmpty: false })
            {
                return false;
            }

            await ReplaceAsync(location.ManifestPlistPath, kept, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Core.Errors.BackupException)
        {
            return false;
        }

        DeleteKeptOriginal(keptPath);
        return true;
    }

    /// <summary>Deletes a kept Manifest.plist for good; false when it is still there.</summary>
    public static bool DeleteKeptOriginal(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return !File.Exists(path);
    }

    /// <summary>Each backup's kept files go into a folder of their own, named from the backup's folder.</summary>
    private static string KeptFolder(BackupLocation location, string keepOriginalsIn)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location.Root)).ToUpperInvariant();
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(root)))[..16];
        return Path.Combine(keepOriginalsIn, location.FolderName + " " + hash);
    }

    /// <summary>
    /// The file with the keybag replaced: in place in a binary plist, where the new keybag has the
    /// old one's length; as the data element's text in an XML plist. Null when the keybag is not found once.
    /// </summary>
    private static byte[]? Patch(byte[] file, ReadOnlyMemory<byte> keybag, byte[] rekeyed)
    {
        if (BinaryPlistReader.IsBinaryPlist(file))
        {
            int at = file.AsSpan().IndexOf(keybag.Span);
            if (at < 0 || file.AsSpan().LastIndexOf(keybag.Span) != at || keybag.Length != rekeyed.Length)
            {
                return null;
            }

            byte[] patched = (byte[])file.Clone();
            rekeyed.CopyTo(patched, at);
            return patched;
        }

        string text = Encoding.UTF8.GetString(file);
        Match data = KeybagData().Match(text);
        return data.Success
            ? Encoding.UTF8.GetBytes(text[..data.Groups[1].Index] + Convert.ToBase64String(rekeyed) + text[(data.Groups[1].Index + data.Groups[1].Length)..])
            : null;
    }

    /// <summary>Writes beside the file, then moves over it, so the backup never holds half a Manifest.plist.</summary>
    private static async Task ReplaceAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        string fresh = path + ".valdetec-new";
        await File.WriteAllBytesAsync(fresh, bytes, cancellationToken).ConfigureAwait(false);
        File.Move(fresh, path, overwrite: true);
    }

    [GeneratedRegex(@"<key>BackupKeyBag</key>\s*<data>([^<]*)</data>")]
    private static partial Regex KeybagData();
}
