/*
 * Positional record with four backup-related values; UncheckedBackup defaults to null when
 * omitted.
 */
namespace Valdetec.Desktop.Services;

internal sealed record PersistedDeviceRecord(
    bool AutoBackup,
    DateTimeOffset? LastSuccessfulBackup,
    string? ConfirmedDestination,
    string? UncheckedBackup = null);
