/*
 * Sort direction for records, with None meaning no sort is applied.
 */
namespace Valdetec.Desktop.ViewModels;

public enum RecordsSortDirection
{
    None,
    Ascending,
    Descending
}
