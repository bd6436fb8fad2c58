using System.Globalization;
using System.Text;

namespace Valdetec.Infrastructure.DataSets;

/// <summary>
/// The classic bookmark file every browser reads - Netscape Bookmark File Format,
/// which is simply an HTML list of links inside &lt;DT&gt;/&lt;DL&gt; tags. Safari, Chrome
/// and Firefox all import one, so a file like this restores bookmarks into any of them.
/// </summary>
internal static class BookmarksFile
{
    /// <summary>
    /// Writes <paramref name="links"/>, grouped by their folder path. Only web
    /// addresses are written; anything else is skipped.
    /// </summary>
    internal static async Task WriteAsync(
        string title,
        IEnumerable<(string Title, string Url, DateTimeOffset? Added, string? Folder)> links,
        Stream stream,
        CancellationToken cancellationToken)
    {
        // The whole page is built in memory and written to the stream in one call at the end.
        StringBuilder html = new();
        _ = html.Append("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n")
                .Append("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n")
                .Append("<TITLE>").Append(DataSetXml.Escape(title)).Append("</TITLE>\n")
                .Append("<H1>").Append(DataSetXml.Escape(title)).Append("</H1>\n<DL><p>\n");

        // Links without a folder share the empty key and go at the top level. Ordinal comparison
        // keeps folders that differ only in case apart. Groups appear in the order of their first
        // link.
        foreach (var group in links.GroupBy(link => link.Folder ?? string.Empty, StringComparer.Ordinal))
        {
            string indent = "    ";
            if (group.Key.Length > 0)
            {
                _ = html.Append("    <DT><H3>").Append(DataSetXml.Escape(group.Key)).Append("</H3>\n    <DL><p>\n");
                indent = "        ";
            }

            foreach ((string linkTitle, string url, DateTimeOffset? added, _) in group)
            {
                // Relative addresses fail the absolute parse, and any scheme other than http or
                // https is dropped. A folder whose links are all dropped still gets its heading
                // and an empty list.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    continue;
                }

                _ = html.Append(indent).Append("<DT><A HREF=\"").Append(DataSetXml.Escape(url)).Append('"');
                if (added is { } date)
                {
                    // ADD_DATE is whole seconds since the Unix epoch, so any fraction of a second
                    // is dropped.
                    _ = html.Append(" ADD_DATE=\"")
                            .Append(date.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture))
                            .Append('"');
                }

                // A blank title falls back to the address, so no entry is an empty link.
                _ = html.Append('>').Append(
                        DataSetXml.Escape(string.IsNullOrWhiteSpace(linkTitle) ? url : linkTitle))
                    .Append("</A>\n");
            }

            if (group.Key.Length > 0)
            {
                _ = html.Append("    </DL><p>\n");
            }
        }

        _ = html.Append("</DL><p>\n");

        // GetBytes emits no byte-order mark. The META tag is what declares UTF-8.
        byte[] bytes = Encoding.UTF8.GetBytes(html.ToString());
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }
}
