/*
 * Update contract: whether updates are configured, the current version, an async check, and a
 * progress-reporting download that returns a string.
 */
namespace Valdetec.Desktop.Services;

public interface IUpdateService
{
    bool IsConfigured { get; }

    string CurrentVersion { get; }

    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);

    Task<string> DownloadAsync(UpdatePackage package, IProgress<UpdateDownloadProgress> progress, CancellationToken cancellationToken);
}
