/*
 * Whether a backup finished, and how a full check ended.
 */
namespace Valdetec.Core.Backups;

public enum BackupCompletion
{
    Finished,

    NotFinished,

    Unknown,
}

public enum BackupFullCheckState
{
    Ran,

    NoPassword,

    Stopped,

    Unavailable,
}
