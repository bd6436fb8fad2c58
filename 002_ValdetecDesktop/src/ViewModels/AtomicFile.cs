namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Writes a file through a stage file beside it that then takes its place, so a write that fails or is stopped
/// leaves the old file, or none, rather than half a file.
/// </summary>
internal static class AtomicFile
{
    public static Task WriteToPathAsync(string path, Func<string, Task> write, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return SaveAs.WriteAsync(path, write);
    }
}
