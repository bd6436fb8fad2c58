using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// One save a demo allows to run, and what it ended up cutting down.
/// </summary>
/// <remarks>
/// An export is told nothing about the save that started it, so whether a cap was applied
/// is recorded here as the items pass through.
/// </remarks>
internal sealed class DemoExportScope : IDisposable
{
    internal DemoExportScope(DemoExportScope? outer) => Outer = outer;

    /// <summary>The save this one interrupted, restored when this one ends.</summary>
    internal DemoExportScope? Outer { get; }

    /// <summary>Whether anything was cut down since this scope was allowed.</summary>
    public bool CutDown { get; private set; }

    public IReadOnlyList<T> Take<T>(IReadOnlyList<T> items, string noun)
    {
        ArgumentNullException.ThrowIfNull(items);
        // CutDown only ever turns on. Once one list has been cut, it stays true for the life of
        // the scope.
        CutDown |= items.Count > DemoRules.ItemsPerExport;
        return DemoExport.Take(items, noun);
    }

    /// <summary>
    /// The same cut, for an array.
    /// </summary>
    public int[] Take(int[] items, string noun) => Take<int>(items, noun).ToArray();

    public RecordsTable Take(RecordsTable table, string noun)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A table of ten rows or fewer comes back unchanged, subtitle included.
        if (table.Rows.Count <= DemoRules.ItemsPerExport)
        {
            return table;
        }

        var total = table.Rows.Count;
        // The subtitle names the cut. For example, 1234 rows add "ValdeTec Demo: the first 10 of
        // 1,234".
        CutDown = true;
        return table with
        {
            Subtitle = $"{table.Subtitle} · {DemoEdition.ProductName}: the first " +
                $"{DemoRules.ItemsPerExport} of {DemoRules.Number(total)}",
            Rows = DemoExport.Take(table.Rows, noun)
        };
    }

    /// <summary>
    /// Disposing restores the outer scope only if this one is still current on this flow.
    /// </summary>
    public void Dispose() => DemoExport.Leave(this);
}
