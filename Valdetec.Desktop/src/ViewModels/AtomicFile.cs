namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Writes a file through a stage file beside it that then takes its place, so a write that fails or is stopped
/// leaves the old file, or none, rather than half a file.
/// </summary>
internal static class AtomicFile
{
    public static Task WriteToPathAsync(string path, Func<string, Task> write, CancellationToken cancellationToken) =>
        WriteStagedAsync(path, async stage =>
        {
            await write(stage).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    /// <summary>Writes the file through a stream onto the stage file, which then takes the path's place.</summary>
    public static Task<T> WriteAsync<T>(string path, Func<Stream, Task<T>> write, CancellationToken cancellationToken) =>
        WriteStagedAsync(path, async stage =>
        {
            await using FileStream stream = new(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            return await write(stream).ConfigureAwait(false);
        }, cancellationToken);

    private static async Task<T> WriteStagedAsync<T>(string path, Func<string, Task<T>> write, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stage = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            var result = await write(stage).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(stage, path, overwrite: true);
            return result;
        }
        finally
        {
            if (File.Exists(stage))
            {
                File.Delete(stage);
            }
        }
    }
}
