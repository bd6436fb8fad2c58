/*
 * Holds a history file's name, relative path and problem text for display.
 */
namespace Valdetec.Desktop.Services;

internal sealed record PersonHistoryFile(string Name, string RelativePath, string Problem)
{
    /// <summary>
    /// Gives the path when set; otherwise name "a" and problem "b" give "a (b)".
    /// </summary>
    public string Describe()
        => RelativePath ?? Name + " (" + Problem + ")";
}
