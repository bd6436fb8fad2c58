using System;
using System.IO;

namespace Valdetec.Desktop.Services;

/// <summary>
/// A vanished destination means "connect it". Measuring fresh each time keeps that
/// state live across remounts.
/// </summary>
internal static class DriveSpace
{
    /// <returns>Null when the path's drive cannot be resolved; callers report
    /// that honestly rather than showing "0 free".</returns>
    public static long? FreeBytesOn(string path)
    {
        try
        {
            // Relative paths resolve against the current directory. A null root falls back to the
            // path itself.
            string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The path's root ("H:\") when it is gone; null when it is there or
    /// cannot be resolved.</summary>
    public static string? MissingRoot(string path)
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            // An empty root yields null, the same as a root that exists.
            return !string.IsNullOrEmpty(root) && !Directory.Exists(root) ? root : null;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException
                or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>A drive root spelled the way people name drives inside a sentence.</summary>
    public static string DescribeRoot(string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);

        // "h:\" becomes "Drive H:". Any other root, such as a network share, is returned without
        // trailing separators, except "/", which is nothing but its separator.
        string bare = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return bare.Length == 2 && bare[1] == ':'
            ? $"Drive {char.ToUpperInvariant(bare[0])}:"
            : bare.Length > 0 ? bare : root;
    }

    /// <summary>The one sentence a missing destination reads as, everywhere it is
    /// reported ("Drive H: is not connected right now. …").</summary>
    public static string NotConnectedSentence(string root) =>
        $"{DescribeRoot(root)} is not connected right now. Connect it, or choose another folder.";
}
