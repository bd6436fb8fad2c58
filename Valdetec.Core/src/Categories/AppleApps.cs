/*
 * Availability of a data category in a backup and the ids of those categories, both with aliases.
 * Present and ReadableNow equal Available; Absent, Missing and NotApplicable all equal
 * NotInBackup, so code cannot tell them apart.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Catalog;

namespace Valdetec.Core.Categories;

public enum CategoryAvailability
{
    Available,

    Empty,

    NotInBackup,

    Locked,

    Damaged,

    Present = Available,

    ReadableNow = Available,

    Absent = NotInBackup,

    Missing = NotInBackup,

    NotApplicable = NotInBackup,

    LockedToOriginalDevice = Locked,
}

public enum CategoryId
{
    Photos,
    Messages,
    Contacts,
    CallHistory,
    Voicemail,
    Calendar,
    Safari,
    Notes,
    VoiceMemos,
    Recovered,
    Health,
    MoreData,
    Calls = CallHistory,
    Browsers = Safari,
    Browsing = Safari,
    RecoveredItems = Recovered,
    VoiceMail = Voicemail,
}
