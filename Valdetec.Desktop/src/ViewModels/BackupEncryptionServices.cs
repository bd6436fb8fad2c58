using Valdetec.Core.Devices;
using Valdetec.Core.Secrets;
using Valdetec.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Carries the services the backup encryption controls need, so their signatures stay short.
/// </summary>
public sealed record BackupEncryptionServices(IDeviceConnector Connector, IDialogHost Dialogs, IPasswordStore Passwords, IOperationTracker Operations, SettingsStore Settings, PendingEncryptionChecks Pending, Action<string, bool> Toast, ILogger? Logger = null);
