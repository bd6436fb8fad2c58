/*
 * Contract for downloading a Uri to a destination path, reporting bytes received against a total
 * that may be null.
 */
namespace Valdetec.Desktop.Services.DeviceSupport;

public interface IAppleInstallerDownloader
{
    Task<DownloadedFile> DownloadAsync(
        Uri source,
        string destination,
        IProgress<(long Received, long? Total)> progress,
        CancellationToken cancellationToken);
}
