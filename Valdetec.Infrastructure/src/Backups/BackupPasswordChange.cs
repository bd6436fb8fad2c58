namespace Valdetec.Infrastructure.Backups;

/// <summary>The result of an in-place password change on a backup.</summary>
public abstract record BackupPasswordChange
{
    /// <summary>
    /// Private so that only the nested records can derive, which keeps the listed outcomes a closed
    /// set for pattern matching.
    /// </summary>
    private BackupPasswordChange() { }

    /// <summary>Re-encrypted in place; the original was kept at <see cref="KeptOriginalPath"/>.</summary>
    public sealed record Changed(string KeptOriginalPath) : BackupPasswordChange;

    /// <summary>The current password failed to decrypt the backup.</summary>
    public sealed record WrongPassword : BackupPasswordChange
    {
        /// <summary>The shared "wrong password" outcome — it carries no data.</summary>
        public static WrongPassword Instance { get; } = new();

        /// <summary>
        /// Public, so other instances can exist, but field-less records compare equal to Instance.
        /// </summary>
        public WrongPassword() { }
    }

    /// <summary>The backup isn't encrypted — nothing to change.</summary>
    public sealed record NotEncrypted : BackupPasswordChange
    {
        /// <summary>
        /// Shared outcome with no data, like WrongPassword.Instance.
        /// </summary>
        public static NotEncrypted Instance { get; } = new();

        public NotEncrypted() { }
    }

    /// <summary>Re-crypting isn't supported for this backup.</summary>
    public sealed record Unsupported(string Reason) : BackupPasswordChange;

    /// <summary>Something else went wrong.</summary>
    public sealed record Failed(string Reason) : BackupPasswordChange;
}
