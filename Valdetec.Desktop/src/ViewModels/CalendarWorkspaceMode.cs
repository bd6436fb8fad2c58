/*
 * The views the calendar workspace switches between, from day to agenda.
 */
namespace Valdetec.Desktop.ViewModels;

public enum CalendarWorkspaceMode
{
    Day,
    Week,
    Month,
    Year,
    Agenda,
}
