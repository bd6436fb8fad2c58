/*
 * Ways to filter by date: everything, a calendar period, a range, or relative.
 */
namespace Valdetec.Desktop.ViewModels;

public enum DateFilterMode
{
    All,
    Day,
    Week,
    Month,
    Quarter,
    Year,
    Range,
    Relative,
}
