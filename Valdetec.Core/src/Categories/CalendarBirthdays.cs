namespace Valdetec.Core.Categories;

/// <summary>Builds the virtual, un-editable yearly birthday events the Calendar app shows.</summary>
public static class CalendarBirthdays {
    /// <summary>The display name of the synthetic birthday calendar.</summary>
    public const string CalendarName = "Birthdays";

    /// <summary>Projects contacts with birthdays into recurring virtual calendar events.</summary>
    /// <remarks>
    /// Birthday dates remain civil calendar dates. They are materialized at midnight UTC in the
    /// calendar projection so every requested window can expand them without depending on the
    /// viewer's local timezone or daylight saving rules.
    /// </remarks>
    public static IReadOnlyList<CalendarEvent> FromContacts(IEnumerable<Contact> contacts) {
        ArgumentNullException.ThrowIfNull(contacts);
        var events = new List<CalendarEvent>();
        var seen = new HashSet<long>();
        foreach (var contact in contacts) {
            if (contact?.Birthday is not { } birthday) {
                continue;
            }
            var name = Name(contact);
            if (name is null) {
                continue;
            }
            // Only the UTC date is kept; the time of day and offset are dropped.
            var date = birthday.UtcDateTime.Date;
            // Years up to 1604 are anchored to 1604, a leap year, so a stored Feb 29 stays
            // constructible; 1600-03-05 starts at 1604-03-05, while 1990-03-05 keeps 1990.
            int referenceYear = date.Year <= 1604 ? 1604 : date.Year;
            if (date.Month == 2 && date.Day == 29 && !DateTime.IsLeapYear(referenceYear)) {
                continue;
            }
            // If two rows share the same positive rowid, extraction already produced the same
            // identity. Negative rowids avoid collisions with any real calendar item.
            long id = contact.Id >= 0 ? -1 - contact.Id : contact.Id;
            if (!seen.Add(id)) {
                continue;
            }
            var start = new DateTimeOffset(referenceYear, date.Month, date.Day, 0, 0, 0, TimeSpan.Zero);
            bool leapDay = date.Month == 2 && date.Day == 29;
            // Feb 29 birthdays recur on the last day of February, so non-leap years still show
            // them.
            var recurrence = leapDay
                ? new CalendarRecurrence(
                    CalendarFrequency.Yearly,
                    1,
                    ByMonthDay: new[] { -1 },
                    ByMonth: new[] { 2 })
                : new CalendarRecurrence(CalendarFrequency.Yearly, 1);
            events.Add(new CalendarEvent(
                id,
                start,
                start.AddDays(1).AddSeconds(-1),
                $"{name}’s Birthday",
                CalendarName,
                true,
                null, null, null, null, null,
                null,
                leapDay ? "Every year on the last day of February" : "Every year",
                null,
                null, null,
                null, null,
                null,
                null, null,
                null,
                null,
                null,
                recurrence,
                null,
                null,
                null,
                true,
                null,
                true));
        }
        return events;
    }

    /// <summary>Formats the contact label used in the synthetic title.</summary>
    private static string? Name(Contact contact) {
        if (!string.IsNullOrWhiteSpace(contact.DisplayName)) {
            return contact.DisplayName.Trim();
        }
        // Falls back to first and last name joined by a space, then the organization; all blank
        // skips the contact.
        string built = string.Join(' ', new[] { contact.FirstName, contact.LastName }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (built.Length > 0) {
            return built.Trim();
        }
        return string.IsNullOrWhiteSpace(contact.Organization) ? null : contact.Organization.Trim();
    }
}
