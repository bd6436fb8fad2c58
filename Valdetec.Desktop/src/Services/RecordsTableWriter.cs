using System.Globalization;
using System.Text;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The pieces a records page or report is written with: a table's start, rows and end, and the
/// lines that say when and how it was saved.
/// </summary>
internal static class RecordsTableWriter
{
    /// <summary>Opens a table with its encoded headers.</summary>
    public static string Begin(params string[] headers)
    {
        var html = new StringBuilder("<div class=\"table\"><table><thead><tr>");
        foreach (var header in headers)
            html.Append("<th>").Append(ExportHtml.Encode(header)).Append("</th>");
        return html.Append("</tr></thead><tbody>\n").ToString();
    }

    /// <summary>One row of cells that are already markup: encoded text or links.</summary>
    public static string Row(IReadOnlyList<string> cells)
    {
        var html = new StringBuilder("<tr>");
        foreach (var cell in cells)
            html.Append("<td>").Append(cell).Append("</td>");
        return html.Append("</tr>\n").ToString();
    }

    public static string End() => "</tbody></table></div>\n";

    /// <summary>When the file was saved, and that the backup was only read.</summary>
    public static string SavedLine() =>
        "Saved on " + DateTimeOffset.Now.ToString("f", CultureInfo.CurrentCulture) +
        " from an iPhone backup; the backup was read, never changed.";

    /// <summary>What a page that travels without its spreadsheet would leave behind.</summary>
    public static string MisplacedLine() =>
        "The spreadsheet in this folder holds the same list with every detail; keep the two together.";

    /// <summary>The marked footer under a page.</summary>
    public static string FooterLine() =>
        "<p class=\"sub\">" + ExportHtml.Encode(DemoExport.MarkFooter(SavedLine())) + "</p>";

    /// <summary>The extension and type name a document format is saved under.</summary>
    public static (string Extension, string TypeName) FileType(RecordsDocumentFormat format) => format switch
    {
        RecordsDocumentFormat.WebPage => (".html", "Web page"),
        RecordsDocumentFormat.Text => (".txt", "Text file"),
        _ => (".pdf", "PDF document"),
    };
}
