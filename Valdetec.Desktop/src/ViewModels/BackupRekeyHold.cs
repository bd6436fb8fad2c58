/*
 * Immutable record pairing a disposable lease with a busy-reason string.
 */
namespace Valdetec.Desktop.ViewModels;

public sealed record BackupRekeyHold(System.IDisposable Lease, string BusyReason);
