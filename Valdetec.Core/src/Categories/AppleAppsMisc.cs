/*
 * Roles and reply states of calendar participants; Observer equals NonParticipant and NeedsAction
 * equals Pending.
 */
using Valdetec.Core.Backups;

namespace Valdetec.Core.Categories;

public enum CalendarParticipantRole
{
    Unknown,
    Required,
    Optional,
    Chair,
    NonParticipant,
    Observer = NonParticipant,
}

public enum CalendarParticipantStatus
{
    Unknown,
    Pending,
    Accepted,
    Declined,
    Tentative,
    Delegated,
    Completed,
    InProcess,
    NeedsAction = Pending,
}
