using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Valdetec.Desktop.Services;

/// <summary>
/// One writer per iPhone, across every window and task.
/// </summary>
public sealed class DeviceOperationLock : IDisposable
{
    /// <summary>
    /// These are Windows error codes, compared against the low 16 bits of the IOException's
    /// HResult.
    /// </summary>
    private const int SharingViolation = 32;
    private const int LockViolation = 33;
    private FileStream? _handle;

    private DeviceOperationLock(FileStream handle) => _handle = handle;

    /// <summary>The folder that decides "one".</summary>
    public static string DataFolderOf(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Every window using the same settings file shares one lock folder, and so one lock per
        // phone.
        return Path.GetDirectoryName(Path.GetFullPath(settings.FilePath))
            ?? throw new InvalidOperationException("The settings file has no folder.");
    }

    public static string FolderFor(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataFolder);
        // Under data\ so "everything stays here unless you choose" covers it.
        return Path.Combine(dataFolder, "locks");
    }

    /// <returns>Null while another Valdetec still holds the iPhone. Never pends: the frame
    /// says plainly that one is already running rather than leaving this window quietly waiting.</returns>
    public static DeviceOperationLock? TryAcquire(string dataFolder, string udid)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataFolder);
        ArgumentException.ThrowIfNullOrEmpty(udid);

        string folder = FolderFor(dataFolder);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"device-{Hash(udid)}.lock");

        // The OS grants or refuses the one handle that holds it; nobody reads this file or
        // decides availability from it, so a claim cannot race another process. DeleteOnClose:
        // disposing the handle removes the file.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // UnauthorizedAccessException is retried up to three times, 50 ms apart. A fourth one
            // is thrown to the caller.
            try
            {
                return new DeviceOperationLock(new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    1, FileOptions.DeleteOnClose));
            }
            // Exclusion refused means another process holds it, not that anything needs cleanup.
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is SharingViolation or LockViolation)
            {
                return null;
            }
            catch (UnauthorizedAccessException) when (attempt < 3)
            {
                // A just-released lock's file may still be pending deletion.
                Thread.Sleep(50);
            }
        }
        return null;
    }

    /// <summary>
    /// The UDID is trimmed and upper-cased first, so different spellings of one UDID map to one
    /// lock file. The 24 hex characters keep the first 96 bits of the hash.
    /// </summary>
    private static string Hash(string udid)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(udid.Trim().ToUpperInvariant()));
        return Convert.ToHexStringLower(bytes)[..24];
    }

    /// <summary>
    /// Exchange makes Dispose safe to repeat or race: the handle closes, and its file is deleted,
    /// exactly once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _handle, null)?.Dispose();
}
