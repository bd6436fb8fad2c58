/*
 * Names the sections of a backup that a search can cover.
 */
namespace Valdetec.Core.Search;

public enum BackupSearchSection
{
    Messages,
    Messengers,
    Contacts,
    Calls,
    Voicemail,
    Notes,
    VoiceMemos,
    Calendar,
    Browsers,
    Recovered,
    Health,
    MoreData,
    Photos,
    Apps,
    Files
}
