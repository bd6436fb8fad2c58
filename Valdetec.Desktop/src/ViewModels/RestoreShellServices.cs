/*
 * Bundles settings, operation tracking, dialogs, passwords, backup host services and callback
 * delegates into one positional record, so they travel together as a single value with value-based
 * equality.
 */
using Valdetec.Desktop.Services;
using Valdetec.Core.Backups;
using Valdetec.Core.Secrets;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Devices, BackupsOnThisPc and OpenBackup are delegates, so each call yields the value current at
/// that moment; Devices and OpenBackup may return null.
/// </summary>
public sealed record RestoreShellServices(
    SettingsStore Settings,
    DeviceChangesSettingsViewModel Gate,
    IOperationTracker Operations,
    IDialogHost Dialogs,
    IPasswordStore Passwords,
    BackupHostServices Host,
    Func<DevicesViewModel?> Devices,
    Func<IReadOnlyList<BackupDescriptor>> BackupsOnThisPc,
    Func<BackupDescriptor?> OpenBackup,
    Action<string, bool> Toast,
    Action<string, string> Error,
    Action ShowOperations,
    Func<Task> AfterRestore);
