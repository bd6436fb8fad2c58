namespace Valdetec.Infrastructure.DataSets;

/// <summary>Text made safe to place in the XML and HTML files the data sets save (OPML, KML, bookmarks).</summary>
internal static class DataSetXml
{
    /// <summary>Escapes the five characters markup gives meaning to, in text and in quoted attributes.</summary>
    public static string Escape(string? text) => string.IsNullOrEmpty(text)
        ? string.Empty
        : System.Security.SecurityElement.Escape(text);
}
