/*
 * Contact CSV export presets and call directions; Unanswered equals Missed.
 */
using Valdetec.Core.Backups;

namespace Valdetec.Core.Categories;

public enum ContactCsvPreset
{
    GoogleContacts,
    Outlook,
}

public enum CallDirection
{
    Incoming,
    Outgoing,
    Missed,
    Unanswered = Missed,
}
