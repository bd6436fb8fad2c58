namespace Valdetec.Core.Devices;

// States and answers of work done with a connected iPhone. Where callers use two names for one
// value, the second is declared equal to the first.

public enum AppleServiceState
{
    Unknown,
    Stopped,
    Running,
    NotInstalled
}

public enum BackupPhase
{
    Waiting,
    Preparing,
    Copying
}

public enum BackupOutcome
{
    Completed,
    Cancelled,
    DeviceDisconnected,
    Failed,
    UserCancelled = Cancelled
}

public enum BackupPasswordChangeKind
{
    TurnOn,
    ChangePassword,
    TurnOff,
    Enable = TurnOn,
    Disable = TurnOff
}

public enum BackupPasswordChangeStage
{
    AwaitingPasscode,
    Sending,
    Confirming,
    Verifying
}

public enum BackupPasswordChangeOutcome
{
    Changed,
    AlreadyEnabled,
    AlreadyDisabled,
    PasswordIncorrect,
    NotAuthorised,
    PasscodeNotEntered,
    Rejected,
    DeviceDisconnected,
    ResultUnknown,
    Failed,
    CurrentPasswordRejected = PasswordIncorrect,
    AlreadyThatWay = AlreadyEnabled,
    NotEncrypted = AlreadyDisabled
}

public enum DeviceRestoreOutcome
{
    Completed,
    Cancelled,
    Failed
}

public enum DeviceRestoreFailure
{
    None,
    FindMyEnabled,
    DeviceRejected,
    DeviceDisconnected,
    Timeout
}

/// <summary>Where the iPhone is in trusting this computer.</summary>
public enum TrustState
{
    Required,
    Requested,
    Trusted
}
