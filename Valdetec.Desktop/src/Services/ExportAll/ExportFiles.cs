using System.Globalization;
using System.Text;

using Valdetec.Infrastructure.DataSets;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// The file plumbing, shared by every exporter. The discipline is the same
/// the CSV exports keep: write under a ".valdetec-partial" stage name and
/// rename into place, so an export that stops halfway never presents a
/// truncated photo or page as complete; date a file from the backup rather
/// than from the moment of export, so re-running the tool over the same
/// source reproduces the tree rather than churning every timestamp; clean a
/// name for the filesystem, and rename again rather than overwrite what is
/// already there.
/// </summary>
internal static class ExportFiles
{
    /// <summary>The suffix an export stages every file under before it renames the file into place.</summary>
    public const string PartialSuffix = ".valdetec-partial";

    /// <summary>"1 person" / "4 people" - the page summaries quote counts without pluralising every noun.</summary>
    public static string Count(long value, string singular, string plural) =>
        value == 1 ? "1 " + singular : value.ToString("N0", CultureInfo.CurrentCulture) + " " + plural;

    /// <summary>
    /// The export's name for a file or folder, cleaned for the filesystem by
    /// <see cref="DataSetExporter"/>, the same way the table files are named.
    /// </summary>
    public static string SafeName(string name) => DataSetExporter.SafeName(name);

    /// <summary>
    /// A folder path that does not exist yet: the cleaned <paramref name="name"/>
    /// when it is free, otherwise <c>name (2)</c>, <c>name (3)</c>, ... until one
    /// fits, so an existing folder or file is never overwritten.
    /// </summary>
    public static string UniqueFolder(string parent, string name)
    {
        var safe = SafeName(name);
        var candidate = Path.Combine(parent, safe);
        // A file with the wanted name blocks the folder name too, so both kinds are checked.
        // Numbering starts at 2 because the bare name is the first choice, giving "Trip", "Trip
        // (2)", "Trip (3)".
        for (var n = 2; Directory.Exists(candidate) || File.Exists(candidate); n++)
        {
            candidate = Path.Combine(parent, safe + " (" + n.ToString(CultureInfo.InvariantCulture) + ")");
        }
        return candidate;
    }

    /// <summary>
    /// Text as UTF-8 without a byte order mark, through a stage file and a
    /// rename that replaces any earlier copy of the page.
    /// </summary>
    public static async Task WriteTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        var stage = path + PartialSuffix;
        try
        {
            await File.WriteAllTextAsync(stage, text, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            // Pages replace the copy from an earlier run. Media below uses overwrite: false
            // instead.
            File.Move(stage, path, overwrite: true);
        }
        catch
        {
            // Only the stage file is removed. An existing page at the final path is left as it
            // was.
            TryDelete(stage);
            throw;
        }
    }

    /// <summary>
    /// The one way a file is written: bytes to a stage name and a rename into
    /// place, so whatever stops mid-write - a cancelled job, a crash, a full
    /// disk - never leaves a short file that looks like a finished one. The
    /// discipline the CSV exports keep in <see cref="DataSetExporter"/>, hoisted
    /// here because media writes one file per photo, not one per call.
    /// </summary>
    public static async Task WriteBytesAsync(string path, ReadOnlyMemory<byte> bytes, DateTimeOffset? modified, CancellationToken cancellationToken)
    {
        var stage = path + PartialSuffix;
        try
        {
            // The stream is disposed before the rename, so every byte is flushed and the handle is
            // released; a file still open cannot be moved.
            await using (var output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            }
            // An existing file at the path makes the move throw, the catch removes the stage, and
            // nothing is overwritten. Callers get the name from ExportNames.Claim.
            File.Move(stage, path, overwrite: false);
            // The date is set on the final name, after the rename.
            Stamp(path, modified);
        }
        catch
        {
            TryDelete(stage);
            throw;
        }
    }

    /// <summary>
    /// The stage-and-rename discipline for a stream: copies it to a stage file,
    /// renames it into place, dates it from <paramref name="modified"/> and
    /// returns how many bytes were written.
    /// </summary>
    public static async Task<long> CopyAsync(Stream source, string path, DateTimeOffset? modified, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        var stage = path + PartialSuffix;
        try
        {
            long length;
            await using (var output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous))
            {
                await source.CopyToAsync(output, 256 * 1024, cancellationToken).ConfigureAwait(false);
                // The length is read while the stream is still open, once the copy has finished.
                length = output.Length;
            }
            File.Move(stage, path, overwrite: false);
            Stamp(path, modified);
            return length;
        }
        catch
        {
            TryDelete(stage);
            throw;
        }
    }

    public static void Stamp(string path, DateTimeOffset? modified)
    {
        // With no date, or a year before 1980, the file keeps the time the OS gave it at export.
        if (modified is not { } moment || moment.Year < 1980)
        {
            return;
        }
        try
        {
            File.SetLastWriteTimeUtc(path, moment.UtcDateTime);
            // Both times are set from the same UTC instant. A refusal of either one is swallowed
            // below, and the file stays.
            File.SetCreationTimeUtc(path, moment.UtcDateTime);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A timestamp the OS refuses is not worth failing an export over.
        }
    }

    public static void TryDelete(string path)
    {
        try
        {
            // Deleting a file that does not exist does not throw, so a stage that was never
            // created needs no check.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a stage left behind is named .valdetec-partial and
            // reads as unfinished, which is the point of the stage name.
        }
    }

    /// <summary>How many files <paramref name="folder"/> holds, and how many bytes, counting every subfolder; a missing folder counts as empty.</summary>
    public static (long Files, long Bytes) Measure(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return (0, 0);
        }
        long files = 0, bytes = 0;
        // The "*" pattern also counts any leftover ".valdetec-partial" stages.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            files++;
            bytes += file.Length;
        }
        return (files, bytes);
    }
}

/// <summary>
/// Claims file names inside one export's folder, across threads and batches -
/// the rename-rather-than-overwrite the folders do, but safe when the work is
/// spread over several <see cref="Task.Run"/> calls at once.
/// </summary>
internal sealed class ExportNames
{
    /// <summary>
    /// Keys are full paths, so the same name in two folders does not clash. Case is ignored, so
    /// "IMG.JPG" and "img.jpg" claim the same slot.
    /// </summary>
    private readonly HashSet<string> _taken = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public string Claim(string folder, string wanted)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        var extension = wanted.LastIndexOf('.');
        // A suffix is kept only when the dot is not the first character, one to seven ASCII
        // letters or digits follow it, and nothing else does. "IMG_0001.HEIC" splits into
        // "IMG_0001" and ".HEIC", and "a.tar.gz" keeps ".gz". ".profile" and "notes.old-1" are
        // cleaned whole as a stem with no suffix.
        var suffix = extension > 0
            && wanted.Length - extension is > 1 and <= 8
            && wanted[(extension + 1)..].All(char.IsAsciiLetterOrDigit)
                ? wanted[extension..] : string.Empty;
        // Only the stem is cleaned. The suffix is already limited to ASCII letters and digits.
        var stem = ExportFiles.SafeName(suffix.Length > 0 ? wanted[..extension] : wanted);
        // If cleaning leaves nothing, "Untitled" stands in and the suffix is kept, e.g.
        // "Untitled.jpg".
        if (stem.Length == 0)
        {
            stem = "Untitled";
        }
        // The taken-set check, the disk check and the claim have to happen as one step, or two
        // threads could both get the same name.
        lock (_gate)
        {
            var candidate = stem + suffix;
            // Add records a name even when the file then turns out to exist on disk, so that name
            // stays claimed. The sequence runs "IMG.jpg", "IMG (2).jpg", "IMG (3).jpg".
            for (var n = 2; !_taken.Add(Path.Combine(folder, candidate)) || File.Exists(Path.Combine(folder, candidate)); n++)
            {
                candidate = $"{stem} ({n.ToString(CultureInfo.InvariantCulture)}){suffix}";
            }
            // Only the name is returned; the caller joins it to the folder.
            return candidate;
        }
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> into <paramref name="subfolder"/> of <paramref name="folder"/> under a
    /// claimed name and returns that name.
    /// </summary>
    public async Task<string> WriteAsync(string folder, string subfolder, string wanted, byte[] bytes, CancellationToken cancellationToken)
    {
        var target = Path.Combine(folder, subfolder);
        Directory.CreateDirectory(target);
        var name = Claim(target, wanted);
        await File.WriteAllBytesAsync(Path.Combine(target, name), bytes, cancellationToken).ConfigureAwait(false);
        return name;
    }
}

/// <summary>Short, stable names for files an export derives from something, such as a thumbnail of a photo.</summary>
internal static class FileIdentity
{
    /// <summary>The first <paramref name="bits"/> bits of the text's SHA-256, as lower-case hex.</summary>
    public static string Fingerprint(string text, int bits) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, bits / 8);
}

/// <summary>How a failure reads in an export's own inventory.</summary>
internal static class DisplayErrors
{
    /// <summary>
    /// True when a reader said in its own words that the backup lacks something (no error beneath
    /// it, no code), rather than that something broke.
    /// </summary>
    public static bool IsInformational(Core.Errors.BackupException exception) =>
        exception.InnerException is null && exception.Code == Core.Errors.BackupErrorCode.Internal;

    /// <summary>A reader's own message, or a general one for anything else.</summary>
    public static string Message(Exception exception) => exception is Core.Errors.BackupException
        ? exception.Message
        : "Valdetec couldn't read this category from this backup.";
}
