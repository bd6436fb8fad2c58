namespace Valdetec.Desktop.Services;

/// <summary>
/// The update service of an edition or copy that never checks: every check answers Disabled, so
/// there is never a package to download.
/// </summary>
public sealed class DisabledUpdateService : IUpdateService
{
    public static DisabledUpdateService Instance { get; } = new();

    private DisabledUpdateService()
    {
    }

    public bool IsConfigured => false;

    public string CurrentVersion => SignedUpdateService.ApplicationVersion;

    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new UpdateCheckResult(UpdateCheckState.Disabled, CurrentVersion));

    public Task<string> DownloadAsync(UpdatePackage package, IProgress<UpdateDownloadProgress> progress, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Updates are turned off in this copy of Valdetec.");
}
