using System.Diagnostics;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Tries a folder the way the library will use it: creates it, writes a file, renames it over
/// another and links it, then reports what worked and the room left.
/// </summary>
public static class StorageCapabilityProbe
{
    public static Task<StorageCapabilities> ProbeAsync(string folder, CancellationToken cancellationToken = default) =>
        Task.Run(() => Probe(folder), cancellationToken);

    /// <summary>
    /// The volume a path lies on, the same for every folder of one drive, so two libraries on one
    /// drive are known to share it.
    /// </summary>
    public static string PhysicalVolumeId(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        var best = Path.GetPathRoot(full) ?? full;
        try
        {
            // The longest mount point that holds the path is its volume.
            foreach (var drive in DriveInfo.GetDrives())
            {
                var root = drive.RootDirectory.FullName;
                if (full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    && root.Length > best.Length)
                {
                    best = root;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without the list of drives the path's own root stands for its volume.
        }

        return OperatingSystem.IsWindows() ? best.ToUpperInvariant() : best;
    }

    private static StorageCapabilities Probe(string folder)
    {
        var clock = Stopwatch.StartNew();
        string? fileSystem = null;
        long? available = null;
        bool? network = null;
        try
        {
            var drive = new DriveInfo(PhysicalVolumeId(folder));
            fileSystem = drive.DriveFormat;
            available = drive.AvailableFreeSpace;
            network = drive.DriveType == DriveType.Network || fileSystem is "nfs" or "cifs" or "smb2" or "smbfs" or "fuse.sshfs";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The checks below still say whether the folder can be used.
        }

        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new StorageCapabilities(false, false, false, false, network ?? false, fileSystem, available, clock.Elapsed, "The folder can't be created: " + exception.Message);
        }

        var stem = Path.Combine(folder, ".valdetec-probe-" + Guid.NewGuid().ToString("N"));
        var first = stem + ".a";
        var second = stem + ".b";
        var link = stem + ".c";
        bool writable = false, rename = false, hardLinks = false;
        string? limitation = null;
        try
        {
            File.WriteAllBytes(first, [1]);
            writable = true;
            File.WriteAllBytes(second, [2]);
            File.Move(first, second, overwrite: true);
            rename = File.ReadAllBytes(second) is [1];
            hardLinks = TryHardLink(second, link);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            limitation = writable ? "Files can't be renamed over one another there." : "Files can't be written there.";
        }
        finally
        {
            foreach (var path in new[] { first, second, link })
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A probe file left behind is hidden and harmless.
                }
            }
        }

        return new StorageCapabilities(true, writable, rename, hardLinks, network ?? false, fileSystem, available, clock.Elapsed, limitation);
    }

    /// <summary>Links are made with the system's own tool, where one exists.</summary>
    private static bool TryHardLink(string existing, string link)
    {
        var tool = OperatingSystem.IsWindows() ? null : "/bin/ln";
        if (tool is null || !File.Exists(tool))
        {
            return false;
        }

        using var process = Process.Start(new ProcessStartInfo(tool) { ArgumentList = { existing, link }, UseShellExecute = false, RedirectStandardError = true });
        process?.WaitForExit(5000);
        return process is { HasExited: true, ExitCode: 0 } && File.Exists(link);
    }
}
