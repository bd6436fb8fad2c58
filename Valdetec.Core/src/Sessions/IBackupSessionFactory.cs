using Valdetec.Core.Backups;

namespace Valdetec.Core.Sessions;

public sealed record OpenProgress(OpenPhase Phase, double? Fraction = null, string? Detail = null);

/// <summary>
/// The outcome of opening a backup for reading. ToolKit-agnostic.
/// </summary>
public abstract record OpenResult
{
    /// <summary>
    /// The private constructor keeps the cases to the records nested here, so a switch over them is
    /// complete.
    /// </summary>
    private OpenResult()
    {
    }

    /// <summary>The backup was opened; the session is ready to query.</summary>
    public sealed record Opened(BackupSession Session) : OpenResult;

    /// <summary>The backup is encrypted and needs a password to open.</summary>
    public sealed record PasswordRequired() : OpenResult
    {
        /// <summary>
        /// A record with no members equals every other instance, so this shared one only saves an
        /// allocation.
        /// </summary>
        public static PasswordRequired Instance { get; } = new();
    }

    /// <summary>The supplied password didn't open the backup.</summary>
    public sealed record WrongPassword() : OpenResult
    {
        public static WrongPassword Instance { get; } = new();
    }

    /// <summary>The backup couldn't be opened, for the reason given.</summary>
    public sealed record Unsupported(string Reason) : OpenResult;
}

/// <summary>Opens backups of a specific, concrete format.</summary>
public interface IBackupSessionFactory
{
    Task<OpenResult> OpenAsync(
        BackupDescriptor descriptor,
        string? password,
        IProgress<OpenProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Opens a backup progressively. Unless a factory does otherwise, this is
    /// the same as <see cref="OpenAsync"/>.
    /// </summary>
    public Task<OpenResult> OpenProgressivelyAsync(
        BackupDescriptor descriptor,
        string? password,
        IProgress<OpenProgress> progress,
        CancellationToken cancellationToken)
    {
        // As a default interface member, this is reachable only through an IBackupSessionFactory
        // reference, not through the implementing class.
        return OpenAsync(descriptor, password, progress, cancellationToken);
    }
}
