namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Contacts laid out as another program's import file, with how many values had no column of
/// their own there and were kept in the person's notes instead.
/// </summary>
internal sealed record ContactCsvTable(
    IReadOnlyList<string> Header,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    int ValuesMovedToNotes);
