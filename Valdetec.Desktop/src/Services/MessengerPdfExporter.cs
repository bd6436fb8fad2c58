/*
 * Renders one conversation into a PDF by streaming its stored events through the same layout
 * object twice. The first pass has no document and only advances the vertical position and page
 * counter. The second pass draws into an SKDocument and prints the first pass's page count as the
 * footer total. ExportAsync and ExportQueryAsync both lead to ExportCoreAsync, which builds a
 * thread context with the same keep-predicate the layout uses and rejects empty results. It writes
 * to a staging file that is renamed into place only after the document is closed. The layout turns
 * each event into fixed-height rows and splits them into bubble chunks that fit the remaining page
 * height.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using SkiaSharp;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Renders one stored chat — messages, quotes, reactions, attachment notes and pictures — as a
/// paginated PDF on the chosen paper size. Events are redacted for export before they are drawn.
/// </summary>
public static class MessengerPdfExporter
{
    // Sizes are in points. Lines, pictures and bubble chunks never split across a page.
    private const float Margin = 42f;
    private const float TextSize = 10.5f;
    /// <summary>
    /// Height of one body-text row; TextSize is the font size those rows use.
    /// </summary>
    private const float LineHeight = 14.5f;
    private const float QuoteLineHeight = 12f;
    private const float ReactionLineHeight = 13f;
    private const float SenderLineHeight = 13f;
    private const float MetaLineHeight = 11f;
    private const float PictureGap = 5f;
    /// <summary>
    /// Pictures are scaled to fit inside this width and the height below, smaller or larger as
    /// needed.
    /// </summary>
    private const float PictureMaxWidth = 230f;
    private const float PictureMaxHeight = 250f;
    private const float BubblePadding = 12f;
    /// <summary>
    /// Vertical space between one bubble, or bubble chunk, and the next.
    /// </summary>
    private const float BubbleGap = 6f;
    /// <summary>
    /// Space a day divider takes, including the gap below its label.
    /// </summary>
    private const float DayHeight = 26f;
    /// <summary>
    /// Wrap width for bubble text; the bubble cap of 404 used in DrawBubble equals this plus
    /// BubblePadding on both sides.
    /// </summary>
    private const float TextWidth = 380f;

    /// <summary>
    /// Every kept event. Without a selection an empty conversation still leaves the title and
    /// summary; with one only the kept selected events form the PDF, and an empty kept
    /// selection is an error rather than a blank file.
    /// </summary>
    public static Task<MessengerPdfExportResult> ExportAsync(
        IMessengerAdapter adapter,
        ConversationSummary conversation,
        AppExperienceProfile profile,
        string destinationFolder,
        MessengerSelectionSnapshot? selection,
        CancellationToken cancellationToken,
        Func<string, string>? resolveName = null,
        MessengerPdfOptions? options = null) => ExportCoreAsync(adapter, conversation, profile,
        destinationFolder, selection, includesEvent: null, resolveName,
        options ?? MessengerPdfOptions.Default, cancellationToken);

    /// <summary>
    /// Exports the events whose IDs <paramref name="includesEvent"/> accepts. A date range
    /// narrows within that set rather than widening past it.
    /// </summary>
    public static Task<MessengerPdfExportResult> ExportQueryAsync(
        IMessengerAdapter adapter,
        ConversationSummary conversation,
        AppExperienceProfile profile,
        string destinationFolder,
        Func<string, bool> includesEvent,
        CancellationToken cancellationToken,
        Func<string, string>? resolveName = null,
        MessengerPdfOptions? options = null)
    {
        // Only the query entry insists on a predicate; ExportAsync passes null, which keeps every
        // event.
        ArgumentNullException.ThrowIfNull(includesEvent);
        return ExportCoreAsync(adapter, conversation, profile, destinationFolder, selection: null,
            includesEvent, resolveName, options ?? MessengerPdfOptions.Default, cancellationToken);
    }

    // The PDF is written to a staging file and moved into place under a unique name; a
    // selection or query export gets a " selection" suffix on its file name.
    private static async Task<MessengerPdfExportResult> ExportCoreAsync(
        IMessengerAdapter adapter,
        ConversationSummary conversation,
        AppExperienceProfile profile,
        string destinationFolder,
        MessengerSelectionSnapshot? selection,
        Func<string, bool>? includesEvent,
        Func<string, string>? resolveName,
        MessengerPdfOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);

        // Each part of the keep-predicate passes everything when it is null. The heading's message
        // count comes from this thread context, while the drawn events come from the layout's own
        // copy of the predicate. Both copies must stay identical, or the count and the pages
        // disagree.
        var thread = await MessengerThreadContext.BuildAsync(
            adapter, conversation,
            item => (selection is null || InSelection(selection, adapter.App, conversation.Id, item.Id))
                && (includesEvent is null || includesEvent(item.Id))
                && (options.Dates is null || options.Dates.Includes(item.Timestamp)),
            resolveName, cancellationToken).ConfigureAwait(false);
        // A downloaded history outside the chosen range is its own guided outcome — and only
        // when there is a date range at all; without one nothing was excluded.
        if (thread.KeptCount == 0 && options.Dates is not null) throw new ExportDateRangeEmptyException();
        // Without a selection, a query or a date range, a conversation with nothing kept still
        // goes on to a PDF holding only the heading.
        if (thread.KeptCount == 0 && (selection is not null || includesEvent is not null))
            throw new InvalidOperationException(
                "None of the selected events still exist in this locally stored conversation.");

        var directory = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(directory);
        // The " selection" suffix is added before sanitising, so a title near 100 characters loses
        // the suffix to truncation.
        var scope = SafeName(conversation.Title + (selection is null && includesEvent is null ? string.Empty : " selection"));
        var final = UniqueFile(directory, scope, ".pdf");
        // The staging file sits in the same folder under a GUID name, so the File.Move below stays
        // within one directory.
        var stage = Path.Combine(directory, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".pdf");
        try
        {
            // The picture cache works under a folder named from the staging path and may reuse the
            // caller's backup session; its using ends with this try block.
            using var pictures = new PdfPictureCache(stage + "-pictures", options.Session);
            using var layout = new PdfConversationLayout(adapter, conversation, profile, options,
                resolveName, thread,
                item => (selection is null || InSelection(selection, adapter.App, conversation.Id, item.Id))
                    && (includesEvent is null || includesEvent(item.Id))
                    && (options.Dates is null || options.Dates.Includes(item.Timestamp)), pictures);

            // Pass 1 draws into memory only: the pagination decisions are identical, and the
            // page count it returns is the "Page x of y" denominator the final pass prints —
            // known before the first output byte exists.
            var measured = await layout.RunAsync(document: null, 0, cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Both passes read the conversation through the adapter again, so RunAsync makes two
            // full streaming reads.
            using var document = SKDocument.CreatePdf(output);
            var drawn = await layout.RunAsync(document, measured.PageCount, cancellationToken).ConfigureAwait(false);
            // Closing the document finishes the PDF in the stream. The stream is then flushed and
            // disposed explicitly, because File.Move needs the file closed. The using declarations
            // dispose both again when the scope ends.
            document.Close();
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            await output.DisposeAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(stage, final);
            // The counts come from the drawn pass, which matches the file on disk.
            return new MessengerPdfExportResult(final, drawn.EventCount,
                drawn.AttachmentCount, drawn.PageCount);
        }
        catch
        {
            // A failed export leaves no partial file behind.
            if (File.Exists(stage)) File.Delete(stage);
            throw;
        }
    }

    /// <summary>
    /// Totals from one layout pass. PageCount from the measuring pass becomes the footer
    /// denominator in the drawing pass.
    /// </summary>
    private readonly record struct PdfPassResult(long EventCount, int AttachmentCount, int PageCount);

    /// <summary>The whole output of one layout pass; the same pass drawn twice is what keeps
    /// the measured page count and the final one from ever disagreeing.</summary>
    private sealed class PdfConversationLayout : IDisposable
    {
        private readonly IMessengerAdapter _adapter;
        private readonly ConversationSummary _conversation;
        private readonly AppExperienceProfile _profile;
        private readonly MessengerPdfOptions _options;
        private readonly Func<string, string>? _resolveName;
        private readonly MessengerThreadContext _thread;
        /// <summary>
        /// The same keep-predicate ExportCoreAsync gave the thread context.
        /// </summary>
        private readonly Func<TimelineEvent, bool> _includes;
        private readonly PdfPictureCache _pictures;
        /// <summary>
        /// Decides whether bubbles from other people carry a sender row.
        /// </summary>
        private readonly bool _isGroup;
        private readonly float _pageWidth, _pageHeight;
        private readonly SKTypeface _typeface;
        private readonly PdfTextRuns _textRuns, _metaRuns, _quoteRuns, _reactionRuns;
        private readonly PdfTextRuns _titleRuns, _senderRuns, _dayRuns;
        private readonly SKPaint _textPaint, _metaPaint, _accentPaint, _rulePaint,
            _incomingPaint, _outgoingPaint, _incomingTextPaint, _outgoingTextPaint,
            _incomingMetaPaint, _outgoingMetaPaint, _picturePaint;

        /// <summary>
        /// The fields from here down are per-pass state that RunAsync resets, so one instance can
        /// run the measuring pass and then the drawing pass.
        /// </summary>
        private SKDocument? _document;
        private SKCanvas? _canvas;
        private int _page, _totalPages;
        private float _y;
        private DateTime? _day;
        /// <summary>
        /// Built on the first pass and reused, so both passes lay out exactly the same heading
        /// lines.
        /// </summary>
        private IReadOnlyList<string>? _headingLines;

        public PdfConversationLayout(
            IMessengerAdapter adapter,
            ConversationSummary conversation,
            AppExperienceProfile profile,
            MessengerPdfOptions options,
            Func<string, string>? resolveName,
            MessengerThreadContext thread,
            Func<TimelineEvent, bool> includes,
            PdfPictureCache pictures)
        {
            _adapter = adapter;
            _conversation = conversation;
            _profile = profile;
            _options = options;
            _resolveName = resolveName;
            _thread = thread;
            _includes = includes;
            _pictures = pictures;
            // Direct chats are never groups, groups and channels always are, and any other kind
            // counts as a group when it has more than one participant.
            _isGroup = conversation.Kind switch
            {
                MessengerConversationKind.Direct => false,
                MessengerConversationKind.Group or MessengerConversationKind.Channel => true,
                _ => conversation.Participants.Count > 1
            };
            (_pageWidth, _pageHeight) = PdfPaper.Points(options.Paper);
            _typeface = SKTypeface.FromFamilyName("Segoe UI");
            var languages = PdfTextRuns.LanguagesFor(adapter.App);
            _textRuns = new PdfTextRuns(_typeface, TextSize, languages);
            _metaRuns = new PdfTextRuns(_typeface, 7.5f, languages);
            _quoteRuns = new PdfTextRuns(_typeface, 9f, languages);
            _reactionRuns = new PdfTextRuns(_typeface, 9f, languages);
            _titleRuns = new PdfTextRuns(_typeface, 20f, languages);
            // Titles, sender names and day labels use a synthetic bold of the primary font, not a
            // separate bold face.
            _titleRuns.Primary.Embolden = true;
            _senderRuns = new PdfTextRuns(_typeface, 8.5f, languages);
            _senderRuns.Primary.Embolden = true;
            _dayRuns = new PdfTextRuns(_typeface, 8f, languages);
            _dayRuns.Primary.Embolden = true;

            var look = MessengerLooks.Resolve(profile, ExperienceTheme.Light);
            var incoming = MessengerPdfExporter.ParseColor(look.IncomingBubble);
            // A pure white incoming bubble would vanish on the white page, so it is swapped for a
            // light grey.
            if (incoming == SKColors.White) incoming = new SKColor(238, 239, 242);
            var outgoing = MessengerPdfExporter.ParseColor(look.OutgoingBubble);
            // Text colour is black or white, chosen from the bubble's luminance.
            var incomingText = MessengerPdfExporter.ReadableText(incoming);
            var outgoingText = MessengerPdfExporter.ReadableText(outgoing);
            _textPaint = new SKPaint { Color = new SKColor(27, 28, 30), IsAntialias = true };
            _metaPaint = new SKPaint { Color = new SKColor(100, 102, 108), IsAntialias = true };
            _accentPaint = new SKPaint { Color = MessengerPdfExporter.Accent(outgoing), IsAntialias = true };
            _rulePaint = new SKPaint { Color = new SKColor(222, 224, 228), IsAntialias = true, StrokeWidth = 0.75f };
            _incomingPaint = new SKPaint { Color = incoming, IsAntialias = true };
            _outgoingPaint = new SKPaint { Color = outgoing, IsAntialias = true };
            _incomingTextPaint = new SKPaint { Color = incomingText, IsAntialias = true };
            _outgoingTextPaint = new SKPaint { Color = outgoingText, IsAntialias = true };
            _incomingMetaPaint = new SKPaint { Color = MessengerPdfExporter.MetaColor(incomingText), IsAntialias = true };
            _outgoingMetaPaint = new SKPaint { Color = MessengerPdfExporter.MetaColor(outgoingText), IsAntialias = true };
            _picturePaint = new SKPaint { IsAntialias = true };
        }

        /// <summary>
        /// True only during the drawing pass while a page is open; every draw call checks it, but
        /// _y advances in both passes.
        /// </summary>
        private bool Drawing => _canvas is not null;
        /// <summary>
        /// Content stops one margin above the page edge; the footer is drawn inside that margin.
        /// </summary>
        private float ContentBottom => _pageHeight - Margin;

        /// <summary>
        /// Pass null and 0 to measure, or a document and the measured page count to draw. Both
        /// passes make the same layout decisions, so their page counts match.
        /// </summary>
        public async Task<PdfPassResult> RunAsync(SKDocument? document, int totalPages,
            CancellationToken cancellationToken)
        {
            _document = document;
            _totalPages = totalPages;
            _page = 0;
            _canvas = null;
            _day = null;
            long eventCount = 0;
            var attachmentCount = 0;
            // The first page is opened before the heading, so the heading always sits at the top
            // of page 1.
            StartPage();
            DrawHeading();
            // One streaming read of the stored conversation; folded events are counted but
            // not drawn on their own.
            await foreach (var record in _adapter.EnumerateExportAsync(_conversation.Id, cancellationToken)
                               .ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = record.Event;
                // The thread context sees every streamed event, including excluded ones, before
                // folding is checked.
                _thread.Observe(source);
                if (_thread.IsFolded(source))
                {
                    // A folded event counts toward the total when kept, but it is not drawn and
                    // its attachments are not counted.
                    if (_includes(source)) eventCount++;
                    continue;
                }
                if (!_includes(source)) continue;
                // Redaction happens before anything is measured or drawn, so both pictures and
                // text come from the redacted event.
                var item = MessengerExportRedaction.ForExport(source);
                var loaded = await PicturesAsync(record, item, cancellationToken).ConfigureAwait(false);
                // The day divider must come before the event, so a new day's first bubble lands
                // below its label.
                DrawDay(item.Timestamp);
                DrawEvent(item, _thread.QuoteFor(source), _thread.ReactionsLine(source), loaded);
                eventCount++;
                // Attachments count whether they end up as a picture or only as an "Attachment:"
                // note.
                attachmentCount += item.Content?.Attachments.Count ?? 0;
            }
            FinishPage();
            return new PdfPassResult(eventCount, attachmentCount, _page);
        }

        /// <summary>Each attachment is matched to its own stored media record — the picture
        /// itself, or the preview of any other kind of attachment.</summary>
        private async Task<IReadOnlyList<PdfPicture?>> PicturesAsync(MessengerExportRecord record,
            TimelineEvent item, CancellationToken cancellationToken)
        {
            // The result lines up with the attachment list by index; a slot stays null when no
            // media record matches.
            var attachments = item.Content?.Attachments ?? [];
            if (attachments.Count == 0) return [];
            var pictures = new PdfPicture?[attachments.Count];
            for (var index = 0; index < attachments.Count; index++)
            {
                var attachment = attachments[index];
                // Picture attachments are looked up by their own media id and others by their
                // preview id, falling back to an empty id when there is no preview.
                var mediaId = PdfPictureCache.IsPicture(attachment)
                    ? attachment.MediaId : attachment.PreviewMediaId ?? string.Empty;
                var media = record.Media.FirstOrDefault(candidate => candidate.MediaId == mediaId);
                if (media is not null)
                    pictures[index] = await _pictures.GetAsync(_adapter, media, attachment, cancellationToken)
                        .ConfigureAwait(false);
            }
            return pictures;
        }

        /// <summary>
        /// In the measuring pass there is no document, so the canvas stays null, but the page
        /// counter and _y still advance as if a page had started.
        /// </summary>
        private void StartPage()
        {
            _page++;
            _canvas = _document?.BeginPage(_pageWidth, _pageHeight);
            if (_canvas is not null)
                _canvas.DrawRect(0, 0, _pageWidth, 3, _accentPaint);
            _y = Margin;
        }

        /// <summary>
        /// The footer is drawn only in the drawing pass; the canvas is cleared either way, so
        /// Drawing is false between pages.
        /// </summary>
        private void FinishPage()
        {
            if (_canvas is not null && _document is not null)
            {
                // Footer baseline 20 pt above the bottom edge and its rule 32 pt above, both below
                // ContentBottom, which lies 42 pt above the edge.
                var footerY = _pageHeight - 20f;
                _canvas.DrawLine(Margin, footerY - 12f, _pageWidth - Margin, footerY - 12f, _rulePaint);
                var footer = string.Create(CultureInfo.CurrentCulture,
                    $"Page {_page:N0} of {Math.Max(_totalPages, _page):N0}");
                var footerWidth = _metaRuns.Measure(footer);
                _metaRuns.Draw(_canvas, footer, _pageWidth - Margin - footerWidth, footerY, _metaPaint);
                // Space left after both margins, the page label and a 24 pt gap. The title gets at
                // most half of it and the time-zone note gets the rest.
                var full = _pageWidth - Margin * 2 - footerWidth - 24f;
                var left = MessengerPdfExporter.FitOneLine(_conversation.Title, _metaRuns, full / 2f) + " · ";
                var leftWidth = _metaRuns.Measure(left);
                _metaRuns.Draw(_canvas, left, Margin, footerY, _metaPaint);
                // The zone travels on every page, so a single page on its own still explains
                // its local times.
                var zone = MessengerPdfExporter.FitOneLine(ExportTimeZone.Footer(_options.Zone), _metaRuns, full - leftWidth);
                _metaRuns.Draw(_canvas, zone, Margin + leftWidth, footerY, _metaPaint);
                _document.EndPage();
            }
            _canvas = null;
        }

        private void NextPage()
        {
            FinishPage();
            StartPage();
        }

        /// <summary>
        /// Advances _y the same way in both passes: 32 pt for the title, 11.5 pt per heading line,
        /// 4 pt, then 14 pt after the accent rule.
        /// </summary>
        private void DrawHeading()
        {
            if (Drawing)
                _titleRuns.Draw(_canvas!, MessengerPdfExporter.FitOneLine(_conversation.Title, _titleRuns, _pageWidth - Margin * 2), Margin, _y + 18f, _textPaint);
            _y += 32f;
            foreach (var line in _headingLines ??= HeadingLines())
            {
                if (Drawing) _metaRuns.Draw(_canvas!, line, Margin, _y, _metaPaint);
                _y += 11.5f;
            }
            _y += 4f;
            if (Drawing)
            {
                _canvas!.DrawRect(Margin, _y, 56f, 2.5f, _accentPaint);
                _canvas.DrawLine(Margin + 60f, _y + 1.25f, _pageWidth - Margin, _y + 1.25f, _rulePaint);
            }
            _y += 14f;
        }

        // The participant line first, one summary with the count and date range, then the
        // time-zone note, the chosen date range and the saved line.
        private List<string> HeadingLines()
        {
            var width = _pageWidth - Margin * 2;
            var lines = new List<string>();
            var participants = this.People();
            // Skips the participant line when People returns an empty string.
            if (participants is not null and not "")
            {
                var people = MessengerPdfExporter.Wrap("With " + participants, _metaRuns, width);
                // At most three participant lines. Five wrapped lines, for example, become the
                // first two plus the last three joined into one ellipsised line.
                if (people.Count > 3)
                    people =
                    [.. people.Take(2), MessengerPdfExporter.FitOneLine(string.Join(" ", people.Skip(2)), _metaRuns, width)];
                lines.AddRange(people);
            }
            lines.Add(MessengerPdfExporter.FitOneLine(Summary(), _metaRuns, width));
            lines.AddRange(MessengerPdfExporter.Wrap(ExportTimeZone.Sentence(_options.Zone), _metaRuns, width));
            var dates = _options.Dates;
            if (dates is not null)
                lines.AddRange(MessengerPdfExporter.Wrap(dates.Sentence + ".", _metaRuns, width));
            lines.AddRange(MessengerPdfExporter.Wrap(RecordsTableWriter.SavedLine(), _metaRuns, width));
            return lines;
        }

        // The export profile name first, then the exact count and the local calendar dates of
        // the first and last exported message in the file's zone.
        private string Summary()
        {
            var parts = new List<string> { _profile.DisplayName, SizeFormat.Count(_thread.KeptCount, "message") };
            if (_thread.FirstTime is { } start && _thread.LastTime is { } end)
            {
                // The first and last dates are read in the export's zone; when they fall on the
                // same local day only one date is shown.
                var first = TimeZoneInfo.ConvertTime(start, _options.Zone).ToString("d", CultureInfo.CurrentCulture);
                var last = TimeZoneInfo.ConvertTime(end, _options.Zone).ToString("d", CultureInfo.CurrentCulture);
                parts.Add(first == last ? first : first + " – " + last);
            }
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Each non-blank participant is named by the resolver, falling back to phone formatting
        /// when there is no resolver or it returns null. Duplicates are then removed after
        /// resolution. If the list equals the title, it returns empty so the heading does not
        /// repeat it.
        /// </summary>
        private string People()
        {
            var participants = _conversation.Participants
                .Where(participant => !string.IsNullOrWhiteSpace(participant))
                .Select(participant => _resolveName?.Invoke(participant) ?? PhoneNumberDisplay.Format(participant))
                .Distinct(StringComparer.Ordinal);
            var people = string.Join(", ", participants);
            return people == _conversation.Title ? string.Empty : people;
        }

        private void DrawDay(DateTimeOffset? timestamp)
        {
            // Events with no timestamp draw no divider and leave the current day unchanged.
            if (timestamp is not { } value) return;
            var local = TimeZoneInfo.ConvertTime(value, _options.Zone).Date;
            if (_day is not null && _day.Value == local) return;
            _day = local;
            // A new day needs room for the divider plus 48 pt of bubble, or it moves to a fresh
            // page. It never breaks when already at the top of a page.
            if (_y + DayHeight + 48f > ContentBottom && _y > Margin + 1f) NextPage();
            if (Drawing)
            {
                var label = local.ToString("D", CultureInfo.CurrentCulture);
                var width = _dayRuns.Measure(label);
                var middle = _pageWidth / 2f;
                _canvas!.DrawLine(Margin, _y + 9f, middle - width / 2f - 10f, _y + 9f, _rulePaint);
                _canvas.DrawLine(middle + width / 2f + 10f, _y + 9f, _pageWidth - Margin, _y + 9f, _rulePaint);
                _dayRuns.Draw(_canvas, label, middle - width / 2f, _y + 12f, _metaPaint);
            }
            _y += DayHeight;
        }

        private void DrawEvent(TimelineEvent item, MessengerQuote? quote, string? reactions, IReadOnlyList<PdfPicture?> pictures)
        {
            // Owner messages are labelled "Me"; that label only shows in group chats for others,
            // per the check below.
            var sender = MessengerEventPresentation.Sender(item, _conversation, _resolveName, "Me");
            var body = item.IsDeleted ? "Message deleted"
                : MessengerThreadContext.IsReaction(item) ? MessengerThreadContext.UnfoldedReactionBody(item)
                : MessengerEventPresentation.Body(item);

            var rows = new List<Row>();
            // Rows are built in a fixed order: sender, quote, body, then per attachment a picture
            // with its caption or a note, and finally reactions.
            if (_isGroup && !item.IsFromOwner)
                rows.Add(new Row(RowKind.Sender, MessengerPdfExporter.FitOneLine(sender, _senderRuns, TextWidth)));
            if (quote is not null)
            {
                // The quote is indented 10 pt to leave room for the bar drawn beside it.
                var quoteWidth = TextWidth - 10f;
                rows.Add(new Row(RowKind.QuoteSender, MessengerPdfExporter.FitOneLine(quote.Sender.Length > 0 ? "Replying to " + quote.Sender : "Replying to", _metaRuns, quoteWidth)));
                rows.Add(new Row(RowKind.QuoteText, MessengerPdfExporter.FitOneLine(quote.Text, _quoteRuns, quoteWidth)));
            }
            if (body.Length > 0)
                rows.AddRange(MessengerPdfExporter.Wrap(body, _textRuns, TextWidth).Select(line => new Row(RowKind.Body, line)));
            var attachments = item.Content?.Attachments ?? [];
            for (var index = 0; index < attachments.Count; index++)
            {
                // An attachment with a loaded picture becomes a picture row plus its caption.
                // Anything else becomes a wrapped "Attachment:" note, and its caption is not
                // shown.
                if (index < pictures.Count && pictures[index] is { } picture)
                {
                    var size = PictureSize(picture);
                    rows.Add(new Row(RowKind.Picture, picture.Path, size.width, size.height));
                    if (attachments[index].Caption is { Length: > 0 } caption)
                        rows.AddRange(MessengerPdfExporter.Wrap(caption, _textRuns, TextWidth)
                            .Select(line => new Row(RowKind.Body, line)));
                }
                else
                {
                    rows.AddRange(MessengerPdfExporter.Wrap("Attachment: " + attachments[index].FileName, _quoteRuns, TextWidth)
                        .Select(line => new Row(RowKind.Note, line)));
                }
            }
            if (reactions is not null)
                rows.AddRange(MessengerPdfExporter.Wrap(reactions, _reactionRuns, TextWidth)
                    .Select(line => new Row(RowKind.Reactions, line)));
            // A bubble with nothing to show still gets one empty body row, so the time line sits
            // inside a bubble.
            if (rows.Count == 0) rows.Add(new Row(RowKind.Body, string.Empty));
            var meta = Meta(item);

            for (var start = 0; start < rows.Count;)
            {
                var first = start == 0;
                // Reserves 23 pt for the meta row (11) plus bubble padding (12). A continuation
                // chunk reserves 13 pt more for a possible "(continued)" sender row.
                var controls = 23f + (first ? 0f : 13f);
                var count = Fit(rows, start, ContentBottom - _y - controls);
                // A row that does not fit moves to a fresh page, and at least one row always
                // goes out there.
                if (count == 0)
                {
                    NextPage();
                    // After a page break at least one row is placed, so a row taller than a whole
                    // page, such as a tall picture, overflows the page rather than looping
                    // forever.
                    count = Math.Max(1, Fit(rows, start, ContentBottom - _y - controls));
                }
                var chunk = rows.GetRange(start, count);
                start += count;
                var last = start == rows.Count;
                // Only later chunks of someone else's group message repeat the sender, marked
                // "(continued)".
                if (!first && _isGroup && !item.IsFromOwner)
                    chunk.Insert(0, new Row(RowKind.Sender, MessengerPdfExporter.FitOneLine(sender + " (continued)", _senderRuns, TextWidth)));
                // Only the final chunk shows the time line; earlier chunks end with a continuation
                // note.
                chunk.Add(new Row(RowKind.Meta, last ? meta : "Continued on the next page"));
                // One body line plus the meta row is 12 + 14.5 + 11 = 37.5 pt, so _y moves 43.5 pt
                // including BubbleGap.
                var bubble = BubblePadding + chunk.Sum(row => row.Height);
                if (Drawing) DrawBubble(item, chunk);
                _y += bubble + BubbleGap;
                // A bubble that did not finish continues at the top of the next page.
                if (!last) NextPage();
            }
        }

        private string Meta(TimelineEvent item)
        {
            // The sent time comes first; delivered and read times follow only when present.
            var parts = new List<string>(4)
            {
                item.Timestamp is { } sent ? Time(sent, item.Timestamp) : "Unknown time"
            };
            if (item.DeliveredAt is { } delivered) parts.Add("Delivered " + Time(delivered, item.Timestamp));
            if (item.ReadAt is { } read) parts.Add("Read " + Time(read, item.Timestamp));
            if (item.IsEdited) parts.Add("edited");
            if (item.IsStarred) parts.Add("starred");
            return MessengerPdfExporter.FitOneLine(string.Join(" · ", parts), _metaRuns, TextWidth);
        }

        /// <summary>
        /// Scales to fit 230 × 250 pt in either direction, with a 24 pt floor per side. A 1000 ×
        /// 500 image gets scale min(0.23, 0.5) = 0.23, giving 230 × 115. A 100 × 100 image gets
        /// scale 2.3, giving 230 × 230.
        /// </summary>
        private static (float width, float height) PictureSize(PdfPicture picture)
        {
            var scale = Math.Min(PictureMaxWidth / picture.Width, PictureMaxHeight / picture.Height);
            return (Math.Max(24f, picture.Width * scale), Math.Max(24f, picture.Height * scale));
        }

        /// <summary>
        /// Uses the same row heights the layout summed, so the drawn bubble matches the space
        /// DrawEvent reserved.
        /// </summary>
        private void DrawBubble(TimelineEvent item, List<Row> chunk)
        {
            var canvas = _canvas!;
            var contentWidth = chunk.Max(row => row.Kind switch
            {
                RowKind.Sender => _senderRuns.Measure(row.Text),
                RowKind.QuoteSender => _metaRuns.Measure(row.Text) + 10f,
                RowKind.QuoteText => _quoteRuns.Measure(row.Text) + 10f,
                RowKind.Note => _quoteRuns.Measure(row.Text),
                RowKind.Reactions => _reactionRuns.Measure(row.Text),
                RowKind.Meta => _metaRuns.Measure(row.Text),
                RowKind.Picture => row.PictureWidth,
                _ => _textRuns.Measure(row.Text)
            });
            // Width is the widest row plus 12 pt padding each side, clamped to 72–404 pt; outgoing
            // bubbles align to the right margin.
            var width = Math.Min(404f, Math.Max(72f, contentWidth + BubblePadding * 2));
            var height = BubblePadding + chunk.Sum(row => row.Height);
            var left = item.IsFromOwner ? _pageWidth - Margin - width : Margin;
            using SKRoundRect bubble = new(new SKRect(left, _y, left + width, _y + height), 13f, 13f);
            canvas.DrawRoundRect(bubble, item.IsFromOwner ? _outgoingPaint : _incomingPaint);
            var paint = item.IsFromOwner ? _outgoingTextPaint : _incomingTextPaint;
            var muted = item.IsFromOwner ? _outgoingMetaPaint : _incomingMetaPaint;
            // Rows start 7 pt below the bubble top, and each baseline sits 3.5 pt above its row's
            // bottom.
            var cursor = _y + 7f;
            float? quoteTop = null;
            var quoteBottom = 0f;
            foreach (var row in chunk)
            {
                var baseline = cursor + row.Height - 3.5f;
                switch (row.Kind)
                {
                    case RowKind.Sender:
                        using (var color = new SKPaint { Color = MessengerPdfExporter.SenderColor(row.Text), IsAntialias = true })
                            _senderRuns.Draw(canvas, row.Text, left + BubblePadding, baseline, color);
                        break;
                    case RowKind.QuoteSender:
                        // The quote bar spans from the first quote row to the last and is drawn
                        // after all rows as a 2 pt wide strip.
                        quoteTop ??= cursor + 2f;
                        _metaRuns.Draw(canvas, row.Text, left + BubblePadding + 8f, baseline, muted);
                        quoteBottom = cursor + row.Height + 1f;
                        break;
                    case RowKind.QuoteText:
                        quoteTop ??= cursor + 2f;
                        _quoteRuns.Draw(canvas, row.Text, left + BubblePadding + 8f, baseline, muted);
                        quoteBottom = cursor + row.Height + 1f;
                        break;
                    case RowKind.Note:
                        _quoteRuns.Draw(canvas, row.Text, left + BubblePadding, baseline, muted);
                        break;
                    case RowKind.Picture:
                        DrawPicture(canvas, row, left + BubblePadding, cursor + 2f);
                        break;
                    case RowKind.Reactions:
                        _reactionRuns.Draw(canvas, row.Text, left + BubblePadding, baseline, paint);
                        break;
                    case RowKind.Meta:
                        _metaRuns.Draw(canvas, row.Text, left + BubblePadding, baseline + 1f, muted);
                        break;
                    default:
                        _textRuns.Draw(canvas, row.Text, left + BubblePadding, baseline, paint);
                        break;
                }
                cursor += row.Height;
            }
            if (quoteTop is { } quoteStart)
                canvas.DrawRect(new SKRect(left + BubblePadding, quoteStart, left + 14f, quoteBottom), muted);
        }

        /// <summary>
        /// The image is loaded from its path on every draw; if loading fails, the reserved space
        /// stays empty.
        /// </summary>
        private void DrawPicture(SKCanvas canvas, Row row, float x, float y)
        {
            using var image = PdfPictureCache.Load(row.Text);
            if (image is null) return;
            var rectangle = new SKRect(x, y, x + row.PictureWidth, y + row.PictureHeight);
            // Save and Restore limit the rounded 8 pt clip to this one picture.
            canvas.Save();
            using (SKRoundRect clip = new(rectangle, 8f, 8f))
                canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);
            canvas.DrawImage(image, rectangle, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), _picturePaint);
            canvas.Restore();
        }

        /// <summary>
        /// Shows only the time when the value falls on the message's own local day, otherwise date
        /// and time. The sent time always shows time only, because the day divider already gives
        /// its date.
        /// </summary>
        private string Time(DateTimeOffset value, DateTimeOffset? message)
        {
            var local = TimeZoneInfo.ConvertTime(value, _options.Zone);
            return local.ToString(message is { } anchor && TimeZoneInfo
                .ConvertTime(anchor, _options.Zone).Date == local.Date ? "t" : "g", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// How many rows from <paramref name="start"/> fit the room left — zero when not even
        /// the first fits.
        /// </summary>
        private static int Fit(List<Row> rows, int start, float room)
        {
            var count = 0;
            var total = 0f;
            for (var index = start; index < rows.Count; index++)
            {
                total += rows[index].Height;
                if (total > room) break;
                count++;
            }
            return count;
        }

        /// <summary>
        /// The picture cache is not disposed here; ExportCoreAsync owns it through its own using.
        /// </summary>
        public void Dispose()
        {
            _textRuns.Dispose(); _metaRuns.Dispose(); _quoteRuns.Dispose(); _reactionRuns.Dispose();
            _titleRuns.Dispose(); _senderRuns.Dispose(); _dayRuns.Dispose();
            _textPaint.Dispose(); _metaPaint.Dispose(); _accentPaint.Dispose(); _rulePaint.Dispose();
            _incomingPaint.Dispose(); _outgoingPaint.Dispose();
            _incomingTextPaint.Dispose(); _outgoingTextPaint.Dispose();
            _incomingMetaPaint.Dispose(); _outgoingMetaPaint.Dispose();
            _picturePaint.Dispose(); _typeface.Dispose();
        }
    }

    // One laid-out line of a bubble; a picture row carries the picture's file path and its
    // drawn size.
    private enum RowKind { Sender, QuoteSender, QuoteText, Body, Picture, Note, Reactions, Meta }
    private readonly record struct Row(RowKind Kind, string Text, float PictureWidth = 0, float PictureHeight = 0)
    {
        /// <summary>
        /// A picture row is its drawn height plus a 5 pt gap; each other kind has a fixed height.
        /// </summary>
        public float Height => Kind switch
        {
            RowKind.Sender => SenderLineHeight,
            RowKind.QuoteSender or RowKind.QuoteText or RowKind.Note => QuoteLineHeight,
            RowKind.Reactions => ReactionLineHeight,
            RowKind.Meta => MetaLineHeight,
            RowKind.Picture => PictureHeight + PictureGap,
            _ => LineHeight
        };
    }
    /// <summary>
    /// The " (continued)" suffix is removed first, so a continued sender row keeps the sender's
    /// colour.
    /// </summary>
    private static SKColor SenderColor(string name)
    {
        SKColor[] palette =
        [
            new(0x1f, 0x6f, 0xb2), new(0xb2, 0x3a, 0x48), new(0x2e, 0x7d, 0x32), new(0x8e, 0x44, 0xad),
            new(0xc0, 0x5a, 0x00), new(0x00, 0x7c, 0x89), new(0x6d, 0x4c, 0x41), new(0xad, 0x14, 0x57)
        ];
        var identity = name.EndsWith(" (continued)", StringComparison.Ordinal)
            ? name[..^" (continued)".Length] : name;
        // FNV-1a over the UTF-16 units, so the same sender always gets the same colour.
        var hash = 2166136261u;
        foreach (var character in identity) hash = (hash ^ character) * 16777619;
        // The hash picks one of the eight palette entries by modulo.
        return palette[hash % (uint)palette.Length];
    }

    // Very light outgoing fills are darkened for the accent, keeping their hue.
    private static SKColor Accent(SKColor outgoing)
    {
        // Weighted luminance on a 0–1 scale from the 0–255 channels.
        var luminance = (0.2126 * outgoing.Red + 0.7152 * outgoing.Green + 0.0722 * outgoing.Blue) / 255;
        // Fills with luminance up to 0.7 serve as the accent unchanged; lighter ones have each
        // channel scaled to 55%.
        return luminance <= 0.7 ? outgoing :
            new SKColor((byte)(outgoing.Red * 0.55), (byte)(outgoing.Green * 0.55), (byte)(outgoing.Blue * 0.55));
    }

    /// <summary>
    /// The longest whole-grapheme prefix that fits a width, ellipsised, for lines that never
    /// wrap. Cutting at grapheme boundaries keeps an emoji sequence, a flag or a base plus its
    /// combining marks whole.
    /// </summary>
    private static string FitOneLine(string value, PdfTextRuns runs, float width)
    {
        // Line breaks become spaces, so a one-line field never spills onto a second line.
        var text = value.ReplaceLineEndings(" ");
        if (runs.Measure(text) <= width) return text;
        var prefix = new StringBuilder();
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var candidate = elements.GetTextElement();
            // Each step measures the prefix with the ellipsis attached; if not even the first
            // grapheme fits, the result is just "…".
            if (runs.Measure(prefix + candidate + "…") > width) break;
            prefix.Append(candidate);
        }
        // Trailing spaces are dropped so the ellipsis follows the last visible character.
        return prefix.ToString().TrimEnd() + "…";
    }

    /// <summary>
    /// Paragraph-preserving word wrap under the run-based measure. A word wider than the line
    /// breaks at grapheme boundaries.
    /// </summary>
    private static List<string> Wrap(string value, PdfTextRuns runs, float width)
    {
        var lines = new List<string>();
        // Each paragraph produces at least one line, even when empty, so blank lines in a message
        // survive.
        foreach (var paragraph in value.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = new StringBuilder();
            // Runs of spaces collapse, because empty entries are removed when splitting.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // The current line is flushed once adding this word would overflow it.
                if (line.Length > 0 && runs.Measure(candidate) > width)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                // A word wider than the whole line is split at grapheme boundaries. Its last piece
                // stays on the current line, and the next word follows it after a space.
                if (runs.Measure(word) > width)
                {
                    var elements = StringInfo.GetTextElementEnumerator(word);
                    while (elements.MoveNext())
                    {
                        var grapheme = elements.GetTextElement();
                        if (line.Length > 0 && runs.Measure(line + grapheme) > width)
                        {
                            lines.Add(line.ToString());
                            line.Clear();
                        }
                        line.Append(grapheme);
                    }
                    continue;
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            lines.Add(line.ToString());
        }
        if (lines.Count == 0) lines.Add(string.Empty);
        return lines;
    }

    /// <summary>
    /// The key is app/Event/"conversationId/eventId" and the signature is
    /// app|events|conversationId, the same shapes the archive exporter checks for event-level
    /// picks.
    /// </summary>
    private static bool InSelection(MessengerSelectionSnapshot selection, MessengerAppId app, string conversationId, string eventId)
        => selection.Contains(new MessengerSelectionKey(app, MessengerSelectionKind.Event, string.Concat(conversationId, "/", eventId)),
            string.Join('|', app, "events", conversationId));

    // Unparseable colours fall back to light grey.
    private static SKColor ParseColor(string value) =>
        SKColor.TryParse(value, out var color) ? color : SKColors.LightGray;

    private static SKColor ReadableText(SKColor background)
    {
        var luminance = (0.2126 * background.Red + 0.7152 * background.Green + 0.0722 * background.Blue) / 255;
        // Backgrounds with luminance below 0.48 get white text, lighter ones black.
        return luminance < 0.48 ? SKColors.White : SKColors.Black;
    }

    /// <summary>
    /// Same colour as the text at alpha 190 of 255, so secondary lines read lighter.
    /// </summary>
    private static SKColor MetaColor(SKColor text) => new(text.Red, text.Green, text.Blue, 190);

    /// <summary>
    /// Tries "name.pdf", then "name (2).pdf" and so on, also skipping names taken by directories.
    /// </summary>
    private static string UniqueFile(string parent, string baseName, string extension)
    {
        var candidate = Path.Combine(parent, baseName + extension);
        for (var suffix = 2; File.Exists(candidate) || Directory.Exists(candidate); suffix++)
            candidate = Path.Combine(parent, baseName + " (" + suffix + ")" + extension);
        return candidate;
    }

    /// <summary>
    /// Same rules as the archive's SafeName: 100 units, invalid and control characters replaced
    /// with '_', trimmed, with "conversation" as the fallback.
    /// </summary>
    private static string SafeName(string value)
    {
        var safe = new string(value.Take(100).Select(character => Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character) ? '_' : character).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "conversation" : safe;
    }
}
