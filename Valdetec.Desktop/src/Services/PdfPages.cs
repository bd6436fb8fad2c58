using System.Globalization;
using System.Text;
using Valdetec.Desktop.Demo;
using SkiaSharp;

namespace Valdetec.Desktop.Services;

/// <summary>
/// One plain-text PDF document: paper, running x/y, typography, the language-chain runs,
/// and page breaks that fire a header callback on every page.
/// </summary>
internal sealed class PdfPages : IDisposable
{
    // A4 portrait, in PDF points.
    public const float A4Short = 595;
    /// <summary>
    /// 595 by 842 points is 210 by 297 mm rounded to whole points.
    /// </summary>
    public const float A4Long = 842;

    /// <summary>Reserved strip above the bottom margin for the footer line, so a row
    /// paint can never draw into the footer.</summary>
    private const float FooterRoom = 18;

    private readonly SKDocument _document;
    private readonly string _footer;
    private readonly IReadOnlyList<string> _languages;
    private readonly SKTypeface _regular, _bold;
    /// <summary>
    /// The key is the exact float size, so callers have to pass the same size value to reuse a run.
    /// </summary>
    private readonly Dictionary<(float Size, bool Bold), PdfTextRuns> _runs = [];
    private SKCanvas? _canvas;
    private bool _closed;

    public SKPaint Text { get; } = new() { Color = SKColors.Black, IsAntialias = true };
    public SKPaint Muted { get; } = new() { Color = new SKColor(0x5A, 0x5D, 0x57), IsAntialias = true };
    public SKPaint Rule { get; } = new() { Color = new SKColor(0xD6, 0xD8, 0xD2), IsAntialias = true, StrokeWidth = 0.6f };
    public SKPaint Shade { get; } = new() { Color = new SKColor(0xF0, 0xF1, 0xEE), IsAntialias = true };
    public SKPaint Stripe { get; } = new() { Color = new SKColor(0xF8, 0xF8, 0xF6), IsAntialias = true };
    public SKPaint Accent { get; } = new() { Color = new SKColor(0x08, 0x7F, 0x7A), IsAntialias = true };

    /// <summary>A4 portrait with the margin the other reports use; the title runs in the footer.</summary>
    public PdfPages(Stream output, string title, IReadOnlyList<string>? languages = null)
        : this(output, A4Short, A4Long, 44, title, languages)
    {
    }

    public PdfPages(Stream output, float width, float height, float margin, string footer,
        IReadOnlyList<string>? languages = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(footer);
        Width = width;
        Height = height;
        Margin = margin;
        _footer = DemoExport.MarkFooter(footer);
        // Without a chain, the UI culture's own language alone.
        _languages = languages ?? [CultureInfo.CurrentUICulture.Name];
        _document = SKDocument.CreatePdf(output);
        _regular = SKTypeface.FromFamilyName("Segoe UI");
        _bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
    }

    /// <summary>The language fallback chain an export should render under:
    /// CJK text gets a CJK chain (kana first to Japanese, ideographs to Simplified Chinese),
    /// and Latin or empty input renders under the UI culture's own language alone.
    /// </summary>
    public static IReadOnlyList<string> LanguagesFor(IEnumerable<string> texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        var culture = CultureInfo.CurrentUICulture.Name;
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A UI culture that is already CJK keeps its own script whatever the text says.
        if (language is "zh" or "ja" or "ko")
            return [culture];

        var containsCjk = false;
        foreach (var text in texts)
        {
            // Null entries count as empty text.
            var value = text ?? string.Empty;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // Kana returns at once. It outranks any ideographs already seen.
                if (c is >= '\u3040' and <= '\u30ff') return [culture, "ja"];   // kana
                // These ranges are CJK Unified Ideographs and Extension A. Characters written as
                // surrogate pairs never match them.
                containsCjk |= c is >= '\u4e00' and <= '\u9fff' or >= '\u3400' and <= '\u4dbf';
            }
        }

        return containsCjk ? [culture, "zh-Hans"] : [culture];
    }

    public float Width { get; }
    public float Height { get; }
    public float Margin { get; }
    public float Left => Margin;
    /// <summary>
    /// A4 with a 40 pt margin gives 595 - 80 = 515.
    /// </summary>
    public float ContentWidth => Width - 2 * Margin;
    /// <summary>
    /// A4 with a 40 pt margin gives 842 - 40 - 18 = 784.
    /// </summary>
    public float Bottom => Height - Margin - FooterRoom;
    public float Y { get; set; }
    /// <summary>The content top of the current page (first content row), for per-page
    /// full-height vertical rules.</summary>
    public float PageTop { get; private set; }
    public int PageCount { get; private set; }

    /// <summary>Every new page calls this before its content. Reports own their header
    /// here, so continuation pages can never repeat a stale first-page header.</summary>
    public Action<PdfPages>? PageStarted { get; set; }

    /// <summary>The current page's canvas, opening one on first use.</summary>
    public SKCanvas Canvas => _canvas ?? NewPage();

    /// <summary>Text measurement and drawing over the export's language chain, cached per
    /// size and weight.</summary>
    public PdfTextRuns Runs(float size, bool bold = false)
    {
        if (!_runs.TryGetValue((size, bold), out var runs))
        {
            runs = new PdfTextRuns(bold ? _bold : _regular, size, _languages);
            _runs[(size, bold)] = runs;
        }

        return runs;
    }

    /// <summary>End the open page, if any, and begin the next: accent strip, running
    /// y at the top margin, then the page header callback.</summary>
    public SKCanvas NewPage()
    {
        // The previous page gets its footer and ends before the next one begins.
        if (_canvas is not null) EndPage();
        // The canvas is set before the header callback, so a header drawing through Canvas lands
        // on this page instead of opening another.
        _canvas = _document.BeginPage(Width, Height);
        _canvas.DrawRect(0f, 0f, Width, 3f, Accent);
        PageCount++;
        Y = Margin;
        PageStarted?.Invoke(this);
        // This is set after the header has moved Y, so it marks the first row below the header.
        PageTop = Y;
        return _canvas;
    }

    /// <summary>Start a new page when the next piece of content would cross the bottom
    /// (never at the top of a page, so an over-tall piece cannot loop), or when no page
    /// is open yet.</summary>
    public void Ensure(float height)
    {
        // && binds tighter than ||. A new page is started when no page is open, or when the piece
        // crosses the bottom below the top row.
        if (_canvas is null || (Y + height) > Bottom && Y > PageTop)
            NewPage();
    }

    /// <summary>Whole text lines that fit before the bottom footer room, never below
    /// zero.</summary>
    public int LinesLeft(float lineHeight)
        => Math.Max(0, (int)Math.Floor((Bottom - Y) / lineHeight));

    /// <summary>Wrap and draw one text block at the current position; a single token
    /// wider than the content width is broken per text element instead of overflowing
    /// the sheet.</summary>
    public void Paragraph(string text, float size, float lineHeight, SKPaint paint,
        bool bold = false, float indent = 0)
    {
        var runs = Runs(size, bold);
        foreach (var line in Wrap(text, runs, ContentWidth - indent))
        {
            // Each line is checked on its own, so a paragraph can split across pages.
            Ensure(lineHeight);
            // The baseline sits 1.05 times the size below the row top, for example 10.5 pt for 10
            // pt text.
            runs.Draw(Canvas, line, Left + indent, Y + size * 1.05f, paint);
            Y += lineHeight;
        }
    }

    /// <summary>End the last page and release the document; the bytes are on the stream
    /// after this returns. Safe to call twice.</summary>
    public void Close()
    {
        // A second call does nothing.
        if (_closed) return;
        // An untouched document still closes with one page and its footer.
        if (_canvas is null) NewPage();
        EndPage();
        _document.Close();
        _closed = true;
    }

    private void EndPage()
    {
        var canvas = _canvas!;
        // The footer baseline is 4 pt below the bottom margin line, outside the FooterRoom strip.
        // A4 with a 40 pt margin gives 806.
        Runs(7.5f).Draw(canvas,
            $"{_footer} · Page {PageCount:N0}", Left, Height - Margin + 4, Muted);
        _document.EndPage();
        // Cleared so Canvas opens a fresh page and Close cannot end this page twice.
        _canvas = null;
    }

    /// <summary>Greedy wrap at word boundaries against measured width; a token wider
    /// than the line is broken per text element.</summary>
    public static List<string> Wrap(string text, PdfTextRuns runs, float width)
    {
        ArgumentNullException.ThrowIfNull(runs);

        var lines = new List<string>();
        var space = runs.Measure(" ");
        // Tabs become single spaces, and \r\n, \r and \n all break lines. Each hard line yields at
        // least one output line.
        foreach (var block in (text ?? string.Empty).Replace('\t', ' ')
            .ReplaceLineEndings("\n").Split('\n'))
        {
            var line = new StringBuilder();
            var advance = 0f;
            void Commit()
            {
                lines.Add(line.ToString());
                line.Clear();
                advance = 0;
            }

            // Runs of spaces collapse, and leading and trailing spaces are dropped.
            foreach (var token in block.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var tokenWidth = runs.Measure(token);
                // The token goes onto a fresh line when it no longer fits after a space.
                if (line.Length > 0 && advance + space + tokenWidth > width) Commit();

                if (tokenWidth <= width)
                {
                    // Space width is added only between tokens, never before the first.
                    if (line.Length > 0) { line.Append(' '); advance += space; }
                    line.Append(token);
                    advance += tokenWidth;
                    continue;
                }

                // Wider than the line: enumerate the text elements of the one
                // token and break each at the boundary it would cross.
                var elements = StringInfo.GetTextElementEnumerator(token);
                while (elements.MoveNext())
                {
                    var element = elements.GetTextElement();
                    var elementWidth = runs.Measure(element);
                    // No space goes between elements. An element wider than the whole line still
                    // gets a line to itself.
                    if (line.Length > 0 && advance + elementWidth > width)
                        Commit();
                    line.Append(element);
                    advance += elementWidth;
                }
            }

            // A blank hard line is kept as an empty line. A line left open by a broken token is
            // flushed here.
            lines.Add(line.ToString());
        }
        return lines;
    }

    /// <summary>
    /// This does not end the page or close the document. Close has to come first for the bytes to
    /// reach the stream.
    /// </summary>
    public void Dispose()
    {
        foreach (var runs in _runs.Values) runs.Dispose();
        _runs.Clear();
        _regular.Dispose();
        _bold.Dispose();
        Text.Dispose();
        Muted.Dispose();
        Rule.Dispose();
        Shade.Dispose();
        Stripe.Dispose();
        Accent.Dispose();
        _document.Dispose();
    }
}
