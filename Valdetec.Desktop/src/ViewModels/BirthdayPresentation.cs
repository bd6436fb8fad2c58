using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The people of Contacts with a date worth a yearly all-day event, shown in the Birthdays source.
/// A date kept without its year (stored in the year 1604) is shown without an age.
/// </summary>
internal sealed class BirthdayPresentation
{
    private const string CalendarName = "Birthdays";

    private readonly IReadOnlyList<Contact> _contacts;

    private BirthdayPresentation(IReadOnlyList<Contact> contacts) => _contacts = contacts;

    public static BirthdayPresentation From(IReadOnlyList<Contact> contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        return new BirthdayPresentation(contacts);
    }

    /// <summary>One yearly event for each named person who has the date, in the given colour.</summary>
    public IEnumerable<CalendarEvent> Format(Func<Contact, DateTimeOffset?> date, CalendarEventFormatter.Inference inference, Func<string?> color)
    {
        ArgumentNullException.ThrowIfNull(date);
        ArgumentNullException.ThrowIfNull(color);
        foreach (Contact contact in _contacts)
        {
            if (date(contact) is not { } when || string.IsNullOrWhiteSpace(contact.DisplayName))
            {
                continue;
            }

            // The day is kept as the wall-clock date it was entered as, whatever the time zone.
            DateTimeOffset day = new(when.Year, when.Month, when.Day, 0, 0, 0, TimeSpan.Zero);
            yield return new CalendarEvent(
                -contact.Id, day, day.AddDays(1), CalendarEventFormatter.Title(contact.DisplayName, inference),
                CalendarName, AllDay: true, Recurrence: "FREQ=YEARLY", CalendarColor: color(),
                Rule: new CalendarRecurrence(CalendarFrequency.Yearly), IsFloating: true, IsBirthday: true);
        }
    }
}
