namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// A downloaded file: where it was written, the address it finally came from, and its size.
/// </summary>
public sealed record DownloadedFile(string Path, Uri FinalUri, long Bytes);
