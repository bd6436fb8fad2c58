using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Core.Backups;

/// <summary>
/// Locates and inspects in-platform backup artefacts: discovery and probing of backup
/// files already on the appliance.
/// </summary>
public interface IBackupLocator
{
    /// <summary>
    /// Gets conventional search roots for in-platform backup artefacts, in deterministic
    /// order.
    /// </summary>
    IReadOnlyList<string> DefaultSearchRoots { get; }

    /// <summary>
    /// Probes a single path (file or directory). Alias for <see cref="ProbeAsync"/>, retained
    /// for discoverability from the UI side.
    /// </summary>
    Task<ProbeResult> SearchAsync(string path, CancellationToken cancellationToken)
        => ProbeAsync(path, cancellationToken);

    /// <summary>
    /// Probes a single path (file or directory) without importing it.
    /// </summary>
    /// <param name="path">Absolute path to a backup file or backup directory.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A typed projection result.</returns>
    Task<ProbeResult> ProbeAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Walks the given search roots and returns every backup it can find.
    /// </summary>
    /// <param name="roots">Search roots in deterministic order. Pass <see cref="DefaultSearchRoots"/>
    /// for the standard set; UI may pass additional roots for portable backups.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<IReadOnlyList<BackupDescriptor>> DiscoverAsync(
        IEnumerable<string> roots,
        CancellationToken cancellationToken);
}

/// <summary>Typed projection for a single <see cref="IBackupLocator.ProbeAsync"/> call.</summary>
public abstract record ProbeResult
{
    /// <summary>
    /// Private so that only the records nested below can derive from ProbeResult, keeping the
    /// outcomes to Backup, Incomplete, NotABackup, Container and Unsupported. Code that
    /// pattern-matches a probe result can treat these five as the full set. A new outcome must be
    /// declared here and then handled wherever results are matched, or it will fall through those
    /// matches.
    /// </summary>
    private ProbeResult()
    {
    }

    /// <summary>Backup directory contains every marker required for local-install restore.</summary>
    public sealed record Backup(BackupDescriptor Descriptor) : ProbeResult;

    /// <summary>Backup directory or file looks like a backup, but at least one required piece is missing.</summary>
    public sealed record Incomplete(string Path, string Reason, BackupDescriptor Partial, string? Detail = null)
        : ProbeResult;

    /// <summary>Path exists but does not look like a backup at all.</summary>
    public sealed record NotABackup(string Path, string Reason, string? Detail = null, string? Advice = null)
        : ProbeResult;

    /// <summary>Container folder projection: one probe call against a parent directory yields every
    /// child backup descriptor rather than forcing per-child calls.</summary>
    public sealed record Container(
        IReadOnlyList<BackupDescriptor> Backups,
        IReadOnlyList<SkippedFolder> Skipped,
        bool StoppedEarly = false) : ProbeResult;

    /// <summary>Path exists but the probe does not know how to inspect its format.</summary>
    public sealed record Unsupported(string Path, BackupFormat Format, string Reason) : ProbeResult;
}
