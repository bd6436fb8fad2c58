using System.Globalization;
using System.Net;
using System.Text;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// The browsable pages every pack carries. They are written by hand rather
/// than by an HTML library because they must work without ours: an archive is
/// for whoever inherits it, who may have nothing but a browser on the
/// family computer. Every page is self-contained (inline styles, images by
/// relative path, no scripts, no network) and opens from file:// as well as
/// from a web server.
/// </summary>
internal static class ExportHtml
{
    /// <summary>The Content-Security-Policy every archive page carries.</summary>
    public const string ContentSecurityPolicy =
        "default-src 'none'; img-src 'self' data: file:; media-src 'self' file:; style-src 'unsafe-inline'";

    /// <summary>One printable page is this many rows; a folder holds as many pages as it needs.</summary>
    public const int RowsPerPage = 2000;

    /// <summary>
    /// The stylesheet is copied into every page because the policy's style-src allows only inline
    /// styles, so a linked stylesheet would be blocked. Dark colours follow the viewer's
    /// prefers-color-scheme.
    /// </summary>
    private const string Style = """
        :root{--bg:#f6f7f5;--card:#fff;--text:#1b1c1a;--muted:#5a5d57;--line:#e3e4df;--stripe:#fafaf8;--accent:#087f7a;--warn:#b07a00}
        @media(prefers-color-scheme:dark){:root{--bg:#121314;--card:#1c1e20;--text:#eceeed;--muted:#a3a7a2;--line:#2c2f33;--stripe:#202326;--accent:#5fd1c8;--warn:#e0b44a}}
        *{box-sizing:border-box}html{background:var(--bg)}
        body{margin:0;font:15px/1.5 system-ui,'Segoe UI',sans-serif;background:var(--bg);color:var(--text);border-top:4px solid var(--accent)}
        main{max-width:1120px;margin:0 auto;padding:24px 20px 56px}
        a{color:var(--accent);text-decoration:none}a:hover{text-decoration:underline}
        nav.crumbs{font-size:13px;margin:0 0 14px;color:var(--muted)}
        h1{font-size:26px;line-height:1.25;margin:0 0 4px;overflow-wrap:anywhere}
        h2{font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--muted);margin:30px 0 10px}
        h3{font-size:16px;margin:22px 0 8px}h3 .meta{font-weight:400;font-size:13px;color:var(--muted);margin-left:10px}
        p.sub{color:var(--muted);margin:0 0 18px}p{margin:0 0 10px}
        .tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:12px}
        .tile{display:flex;gap:12px;align-items:flex-start;background:var(--card);border:1px solid var(--line);border-radius:14px;padding:14px;color:inherit}
        a.tile:hover{border-color:var(--accent);text-decoration:none}
        .badge{flex:none;width:40px;height:40px;border-radius:11px;display:grid;place-items:center;color:#fff;font-weight:700;font-size:18px}
        .tile b{display:block;font-size:15px}.tile span{display:block;color:var(--muted);font-size:13px;overflow-wrap:anywhere}
        .tile.off{opacity:.75}
        .table{overflow-x:auto;background:var(--card);border:1px solid var(--line);border-radius:12px}
        table{border-collapse:collapse;width:100%}
        th,td{text-align:left;padding:7px 10px;border-bottom:1px solid var(--line);vertical-align:top;overflow-wrap:break-word;font-size:14px}
        th{font-weight:600;color:var(--muted);background:var(--card);position:sticky;top:0;font-size:13px}
        td:first-child{white-space:nowrap}
        tbody tr:nth-child(even) td{background:var(--stripe)}
        td.none{color:var(--muted)}
        table.fixed{table-layout:fixed}table.fixed td,table.fixed th{overflow-wrap:anywhere}
        table.fixed td:first-child{white-space:normal}
        tr:last-child td{border-bottom:0}
        .grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(140px,1fr));gap:6px}
        .grid a,.grid div.cell{position:relative;display:block;aspect-ratio:1;background:var(--line);border-radius:8px;overflow:hidden;color:var(--muted)}
        .grid img{width:100%;height:100%;object-fit:cover;display:block}
        .grid .tag{position:absolute;left:6px;bottom:6px;background:rgba(0,0,0,.62);color:#fff;font-size:11px;padding:1px 7px;border-radius:7px}
        .grid .name{position:absolute;inset:auto 0 0 0;padding:4px 6px;font-size:11px;overflow-wrap:anywhere}
        .months{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:12px}
        .month{display:block;background:var(--card);border:1px solid var(--line);border-radius:12px;overflow:hidden;color:inherit}
        .month img{width:100%;aspect-ratio:4/3;object-fit:cover;display:block;background:var(--line)}
        .month div{padding:8px 10px}.month span{color:var(--muted);font-size:13px;display:block}
        a.month:hover{border-color:var(--accent);text-decoration:none}
        .note{background:var(--card);border:1px solid var(--line);border-left:4px solid var(--warn);padding:10px 14px;border-radius:8px;margin:0 0 16px}
        .pager{display:flex;flex-wrap:wrap;gap:8px;margin:14px 0}
        .pager a,.pager b{padding:2px 10px;border:1px solid var(--line);border-radius:8px;background:var(--card)}
        .card{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:14px 16px;margin:0 0 10px}
        .card .meta{color:var(--muted);font-size:13px}
        .body{white-space:pre-wrap;overflow-wrap:anywhere}
        .people{display:grid;grid-template-columns:repeat(auto-fill,minmax(300px,1fr));gap:10px}
        .person{display:flex;gap:12px;background:var(--card);border:1px solid var(--line);border-radius:12px;padding:12px}
        .person img,.person .initials{flex:none;width:56px;height:56px;border-radius:50%;object-fit:cover;background:var(--line);display:grid;place-items:center;font-weight:700;color:var(--muted)}
        .person b{display:block}.person span{display:block;font-size:13px;color:var(--muted);overflow-wrap:anywhere}
        audio{width:260px;max-width:100%;height:34px}
        ul.plain{list-style:none;padding:0;margin:0}ul.plain li{padding:6px 0;border-bottom:1px solid var(--line)}
        footer{margin-top:36px;color:var(--muted);font-size:12px}
        """;

    /// <summary>HTML-encode a value for text or an attribute; a null value encodes as empty.</summary>
    public static string Encode(string? text) =>
        WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>Encode a relative link or src; backup-derived folder names may contain spaces or quotes.</summary>
    public static string Href(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        // Both separators are split on so a Windows-style path still becomes a URL. Empty, "." and
        // ".." segments pass through unescaped, so "../index.html" still climbs a folder. Every
        // other segment is percent-escaped, turning "My Trip/a b.jpg" into "My%20Trip/a%20b.jpg".
        // The result is then HTML-encoded for use in an attribute.
        var parts = relativePath.Split('/', '\\');
        return Encode(string.Join('/', parts.Select(part => part is "" or "." or ".." ? part : Uri.EscapeDataString(part))));
    }

    /// <summary>
    /// A link with encoded text. A web address is kept as it is; a path relative to the page is
    /// escaped segment by segment, as <see cref="Href"/> does.
    /// </summary>
    public static string Link(string text, string href)
    {
        ArgumentNullException.ThrowIfNull(href);
        var target = Uri.TryCreate(href, UriKind.Absolute, out var web) && web.Scheme is "http" or "https"
            ? Encode(href) : Href(href);
        return "<a href=\"" + target + "\">" + Encode(text) + "</a>";
    }

    /// <summary>Start a page: the shared head, then the heading. Crumbs are (label, href) pairs, each href relative to this page's folder.</summary>
    public static StringBuilder Begin(string title, string? subtitle, IReadOnlyList<(string Label, string Href)>? crumbs = null)
    {
        var html = new StringBuilder(16384);
        // The charset comes first because browsers look for it early in the file. The policy
        // forbids scripts and every network fetch; images and media may load only from the page's
        // own origin, data: and file:.
        html.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\">")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(ContentSecurityPolicy).Append("\">")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
            .Append("<meta name=\"referrer\" content=\"no-referrer\">")
            .Append("<title>").Append(Encode(title)).Append("</title><style>").Append(Style).Append("</style>")
            .Append("</head><body><main>\n");
        if (crumbs is { Count: > 0 })
        {
            html.Append("<nav class=\"crumbs\">");
            for (var i = 0; i < crumbs.Count; i++)
            {
                if (i > 0)
                {
                    html.Append(" › ");
                }
                // A crumb's href is inserted as given, so it must already be encoded, e.g. by
                // Href. Labels are encoded here.
                html.Append("<a href=\"").Append(crumbs[i].Href).Append("\">").Append(Encode(crumbs[i].Label)).Append("</a>");
            }
            html.Append("</nav>\n");
        }
        html.Append("<h1>").Append(Encode(title)).Append("</h1>\n");
        // A blank or whitespace-only subtitle writes no line.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            html.Append("<p class=\"sub\">").Append(Encode(subtitle)).Append("</p>\n");
        }
        return html;
    }

    /// <summary>Finish a page: the credit line every archive carries, then the document's close tags.</summary>
    public static string End(StringBuilder html)
    {
        ArgumentNullException.ThrowIfNull(html);
        // The footer carries the date of the export, not of the backup, in the viewer's long date
        // format.
        html.Append("<footer>Exported by Valdetec from an iPhone backup on ")
            .Append(Encode(DateTimeOffset.Now.ToString("D", CultureInfo.CurrentCulture)))
            .Append(". The backup was read, never changed. These files open without Valdetec.</footer>\n")
            .Append("</main></body></html>\n");
        return html.ToString();
    }

    public static Task WriteAsync(string path, string html, CancellationToken cancellationToken) =>
        ExportFiles.WriteTextAsync(path, html, cancellationToken);

    /// <summary>A table: headers and rows of already-readable values. No sort, no filter - a printed report is for reading.</summary>
    public static void Table(StringBuilder html, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows, IReadOnlyList<string>? widths = null)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(rows);
        // With widths the table uses fixed layout, and long values wrap anywhere instead of
        // widening their column.
        if (widths is { Count: > 0 })
        {
            html.Append("<div class=\"table\"><table class=\"fixed\"><colgroup>");
            foreach (var width in widths)
            {
                html.Append("<col style=\"width:").Append(Encode(width)).Append("\">");
            }
            html.Append("</colgroup><thead><tr>");
        }
        else
        {
            html.Append("<div class=\"table\"><table><thead><tr>");
        }
        foreach (var header in headers)
        {
            html.Append("<th>").Append(Encode(header)).Append("</th>");
        }
        html.Append("</tr></thead><tbody>\n");
        foreach (var row in rows)
        {
            html.Append("<tr>");
            // Cells follow the header count: a short row is padded with empty cells, and extra
            // cells are dropped.
            for (var i = 0; i < headers.Count; i++)
            {
                // Every cell is encoded, so rows must hold plain text, not markup.
                html.Append("<td>").Append(Encode(i < row.Count ? row[i] : string.Empty)).Append("</td>");
            }
            html.Append("</tr>\n");
        }
        html.Append("</tbody></table></div>\n");
    }

    /// <summary>
    /// Write a table as one page per <see cref="RowsPerPage"/> rows, each with
    /// a pager when there is more than one page. <paramref name="introHtml"/>
    /// goes above the table on every page.
    /// </summary>
    public static async Task WriteTablePagesAsync(
        string folder,
        string title,
        string? subtitle,
        IReadOnlyList<(string Label, string Href)>? crumbs,
        IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows,
        string? introHtml,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // This is a ceiling division with a floor of one page. 4,001 rows make 3 pages, and 0 rows
        // make one page that says the backup holds none.
        var pages = Math.Max(1, (rows.Count + RowsPerPage - 1) / RowsPerPage);
        for (var page = 1; page <= pages; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var html = Begin(title, subtitle, crumbs);
            if (introHtml is not null)
            {
                // The intro is appended raw, so the caller must encode anything inside it.
                html.Append(introHtml);
            }
            if (pages > 1)
            {
                // The pager appears both above and below the table.
                Pager(html, page, pages, rows.Count);
            }
            if (rows.Count == 0)
            {
                html.Append("<p class=\"sub\">The backup holds none.</p>\n");
            }
            else
            {
                // Page 3 of 4,001 rows skips 4,000 rows and shows the one that is left.
                Table(html, headers, rows.Skip((page - 1) * RowsPerPage).Take(RowsPerPage));
            }
            if (pages > 1)
            {
                Pager(html, page, pages, rows.Count);
            }
            // Page 1 is written as index.html, so a link to the folder opens the first page.
            await WriteAsync(Path.Combine(folder, PageFileName(page)), End(html), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The file name a paged folder gives page <paramref name="page"/>: the first page is the folder's index.</summary>
    public static string PageFileName(int page) =>
        page == 1 ? "index.html" : $"page-{page.ToString(CultureInfo.InvariantCulture)}.html";

    private static void Pager(StringBuilder html, int page, int pages, int total)
    {
        html.Append("<div class=\"pager\">");
        for (var i = 1; i <= pages; i++)
        {
            // Labels give the row range: with 4,001 rows, page 2 reads "2,001–4,000" and page 3
            // reads "4,001–4,001". Digit grouping follows the current culture.
            var label = string.Create(CultureInfo.CurrentCulture, $"{(i - 1) * RowsPerPage + 1:N0}–{Math.Min(i * RowsPerPage, total):N0}");
            if (i == page)
            {
                html.Append("<b>").Append(Encode(label)).Append("</b>");
            }
            else
            {
                // Page file names are plain ASCII, so they need no escaping.
                html.Append("<a href=\"").Append(PageFileName(i)).Append("\">").Append(Encode(label)).Append("</a>");
            }
        }
        html.Append("</div>\n");
    }

    /// <summary>One of the front page's area tiles: a colored initial, the label, and a short line under it.</summary>
    public static void Tile(StringBuilder html, string? href, string color, string title, string detail)
    {
        ArgumentNullException.ThrowIfNull(html);
        // The title must not be null. An empty title shows "?" in the badge.
        var initial = title.Length > 0 ? char.ToUpper(title[0], CultureInfo.CurrentCulture).ToString() : "?";
        // A null href renders a dimmed tile with no link. A non-null href is inserted as given, so
        // it must already be encoded.
        html.Append(href is null ? "<div class=\"tile off\">" : "<a class=\"tile\" href=\"" + href + "\">")
            .Append("<div class=\"badge\" style=\"background:").Append(Encode(color)).Append("\">").Append(Encode(initial)).Append("</div>")
            .Append("<div><b>").Append(Encode(title)).Append("</b><span>").Append(Encode(detail)).Append("</span></div>")
            .Append(href is null ? "</div>\n" : "</a>\n");
    }
}
