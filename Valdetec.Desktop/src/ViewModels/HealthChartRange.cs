/*
 * The time spans a health chart can cover, from a week to all.
 */
namespace Valdetec.Desktop.ViewModels;

public enum HealthChartRange
{
    Week,
    Month,
    SixMonths,
    Year,
    All
}
