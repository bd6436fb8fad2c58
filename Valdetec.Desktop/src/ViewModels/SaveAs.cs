namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Saving to a place the person chose: asking for it, and writing so that the chosen file only
/// ever holds a finished export. Every writer is handed a fresh path beside the destination, which
/// replaces the destination once the writer has finished; a writer that fails leaves the
/// destination as it was.
/// </summary>
internal static class SaveAs
{
    /// <summary>
    /// Asks for the file with the save dialog when there is one; otherwise asks for a folder and
    /// names the file there after the request, next to (never over) what the folder already holds.
    /// </summary>
    public static async Task<string?> PickAsync(
        SaveFileRequest request,
        Func<SaveFileRequest, Task<string?>>? pickSaveFile,
        Func<Task<string?>> pickFolder)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (pickSaveFile is not null)
        {
            return await pickSaveFile(request).ConfigureAwait(true);
        }

        string? folder = await pickFolder().ConfigureAwait(true);
        return folder is null ? null : FreeName(folder, request.SuggestedName, request.Extension);
    }

    /// <summary>Writes through a fresh file that then takes the destination's place.</summary>
    public static async Task WriteAsync(string path, Func<string, Task> write) =>
        await WriteAsync(path, async fresh =>
        {
            await write(fresh).ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);

    /// <summary>Writes through a fresh file that then takes the destination's place.</summary>
    public static async Task<T> WriteAsync<T>(string path, Func<string, Task<T>> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        string fresh = Beside(path, Path.GetFileName(path));
        try
        {
            T result = await write(fresh).ConfigureAwait(false);
            File.Move(fresh, path, overwrite: true);
            // The edition's own limits apply to every finished save.
            await Demo.DemoExport.FinishAsync(path).ConfigureAwait(false);
            return result;
        }
        finally
        {
            if (File.Exists(fresh))
            {
                File.Delete(fresh);
            }
        }
    }

    /// <summary>
    /// Runs an export that writes into a folder, in a fresh folder beside the destination, and
    /// moves the file it names to the destination. When it names none, the whole folder takes
    /// the destination's name, without the extension.
    /// </summary>
    public static async Task<T> WriteThroughFolderAsync<T>(string path, Func<string, Task<T>> writeInto, Func<T, string?> written)
    {
        ArgumentNullException.ThrowIfNull(writeInto);
        ArgumentNullException.ThrowIfNull(written);
        string staging = Beside(path, Path.GetFileNameWithoutExtension(path));
        Directory.CreateDirectory(staging);
        try
        {
            T result = await writeInto(staging).ConfigureAwait(false);
            if (written(result) is { } file)
            {
                File.Move(file, path, overwrite: true);
                await Demo.DemoExport.FinishAsync(path).ConfigureAwait(false);
            }
            else
            {
                string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileNameWithoutExtension(path));
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }

                Directory.Move(staging, folder);
            }

            return result;
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    /// <summary>A hidden name in the destination's folder, so the final move stays on one drive.</summary>
    private static string Beside(string path, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "." + name + "." + Guid.NewGuid().ToString("N")[..8] + ".saving");
    }

    /// <summary>"Name.csv", or "Name (2).csv" and on when that is taken.</summary>
    private static string FreeName(string folder, string name, string extension)
    {
        string path = Path.Combine(folder, name + extension);
        for (int copy = 2; File.Exists(path) || Directory.Exists(path); copy++)
        {
            path = Path.Combine(folder, $"{name} ({copy}){extension}");
        }

        return path;
    }
}
