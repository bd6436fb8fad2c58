using System.Runtime.InteropServices;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Windows Recycle Bin, through the shell: a folder is moved there so it can be put back, and the drive's bin
/// says how much it can still take. Off Windows there is no Recycle Bin, which the recycler reports as such.
/// </summary>
internal sealed partial class WindowsRecycleBin : IRecycleBin
{
    public static WindowsRecycleBin Instance { get; } = new();

    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004, FofNoConfirmation = 0x0010, FofAllowUndo = 0x0040, FofNoErrorUi = 0x0400;

    private WindowsRecycleBin()
    {
    }

    public Task<bool> MoveAsync(string root)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(false);
        }

        // The shell wants a list ending in two nulls.
        var operation = new ShFileOpStruct
        {
            Func = FoDelete,
            From = Path.GetFullPath(root) + "\0\0",
            Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi,
        };
        return Task.FromResult(SHFileOperationW(ref operation) == 0 && !operation.AnyOperationsAborted && !Directory.Exists(root));
    }

    public RecycleBinRoom Room(string root)
    {
        var drive = Path.GetPathRoot(Path.GetFullPath(root)) ?? root;
        if (!OperatingSystem.IsWindows())
        {
            return new RecycleBinRoom(drive, RecycleBinKind.NoRecycleBin, 0);
        }

        DriveInfo info = new(drive);
        if (info.DriveType == DriveType.Network)
        {
            return new RecycleBinRoom(drive, RecycleBinKind.NetworkDrive, 0);
        }

        if (info.DriveType is DriveType.CDRom or DriveType.NoRootDirectory or DriveType.Unknown)
        {
            return new RecycleBinRoom(drive, RecycleBinKind.NoRecycleBin, 0);
        }

        var query = new ShQueryRbInfo { Size = Marshal.SizeOf<ShQueryRbInfo>() };
        if (SHQueryRecycleBinW(drive, ref query) != 0)
        {
            return new RecycleBinRoom(drive, RecycleBinKind.Unknown, 0);
        }

        // Windows keeps the bin at a share of the drive, by default about a twentieth; what is left of that share,
        // and of the free space, is what a move can take without erasing older entries.
        var share = info.TotalSize / 20;
        var free = Math.Max(0, Math.Min(share - query.SizeBytes, info.AvailableFreeSpace));
        return new RecycleBinRoom(drive, share <= 0 ? RecycleBinKind.TurnedOff : RecycleBinKind.Available, free);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint Hwnd;
        public uint Func;
        [MarshalAs(UnmanagedType.LPWStr)] public string From;
        [MarshalAs(UnmanagedType.LPWStr)] public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public nint NameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ShQueryRbInfo
    {
        public int Size;
        public long SizeBytes;
        public long NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOpStruct operation);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string rootPath, ref ShQueryRbInfo info);
}
