/*
 * Gathers per-conversation state for rendering an export: which reaction events fold into their
 * target, who reacted with which glyph, which messages are quoted, and the kept count and time
 * span. BuildAsync streams the export once. A reaction folds only when its target was already kept
 * earlier in the stream; otherwise it goes through the includes filter like any other event.
 * Afterwards the caller passes events to Observe, which captures the sender and shortened text of
 * quoted originals, while QuoteFor and ReactionsLine read the collected state. A quote comes from
 * an original only if Observe saw that original before QuoteFor is asked.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

// Folds reactions onto the messages they target and collects quoted originals
// in one pass over a conversation's export.
internal sealed record MessengerQuote(string Sender, string Text);

internal sealed class MessengerThreadContext
{
    private const int QuoteLength = 160;
    /// <summary>
    /// Keyed by target event id, with one entry per distinct glyph in first-seen order. Each entry
    /// holds display names plus the identities used to drop repeat reactions from the same sender.
    /// </summary>
    private readonly Dictionary<string, List<(string Glyph, List<string> Senders, HashSet<string> Identities)>> _reactions;
    /// <summary>
    /// Ids of reaction events absorbed into a target's reaction line.
    /// </summary>
    private readonly HashSet<string> _folded;
    /// <summary>
    /// Ids quoted by kept non-reaction messages, and the only ids Observe records.
    /// </summary>
    private readonly HashSet<string> _quoted;
    private readonly ConversationSummary _conversation;
    private readonly Func<string, string?> _resolveName;
    private readonly Dictionary<string, MessengerQuote> _originals = new(StringComparer.Ordinal);

    private MessengerThreadContext(
        ConversationSummary conversation,
        Func<string, string?> resolveName,
        Dictionary<string, List<(string Glyph, List<string> Senders, HashSet<string> Identities)>> reactions,
        HashSet<string> folded,
        HashSet<string> quoted,
        long keptCount,
        DateTimeOffset? firstTime,
        DateTimeOffset? lastTime)
    {
        FirstTime = firstTime;
        LastTime = lastTime;
        _conversation = conversation;
        _resolveName = resolveName;
        _reactions = reactions;
        _folded = folded;
        _quoted = quoted;
        KeptCount = keptCount;
    }

    public long KeptCount { get; }
    public DateTimeOffset? FirstTime { get; }
    public DateTimeOffset? LastTime { get; }

    public static async Task<MessengerThreadContext> BuildAsync(
        IMessengerAdapter adapter,
        ConversationSummary conversation,
        Func<TimelineEvent, bool> includes,
        Func<string, string?> resolveName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(includes);
        var kept = new HashSet<string>(StringComparer.Ordinal);
        var reactions = new Dictionary<string, List<(string Glyph, List<string> Senders, HashSet<string> Identities)>>(StringComparer.Ordinal);
        var folded = new HashSet<string>(StringComparer.Ordinal);
        var quoted = new HashSet<string>(StringComparer.Ordinal);
        long keptCount = 0;
        DateTimeOffset? firstTime = null;
        DateTimeOffset? lastTime = null;

        var rows = adapter.EnumerateExportAsync(conversation.Id, cancellationToken).ConfigureAwait(false);
        await foreach (MessengerExportRecord record in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TimelineEvent item = record.Event;

            // Folding is checked before includes, so a folded reaction is neither filtered nor
            // counted in KeptCount. A reaction that arrives before its target takes the normal
            // path instead.
            if (IsReaction(item) &&
                item.RelatedEventId is { } target && kept.Contains(target))
            {
                folded.Add(item.Id);
                if (!reactions.TryGetValue(target, out List<(string Glyph, List<string> Senders, HashSet<string> Identities)>? list))
                    reactions[target] = list = [];
                string glyph = ReactionGlyph(item);
                string author = MessengerEventPresentation.Sender(item, conversation, resolveName);
                // All owner reactions share one fixed marker. Other reactions fall back from
                // address to sender id to the event's own id, so a reaction with no sender details
                // never merges with another.
                string identity = item.IsFromOwner ? "\u0001owner" : item.SenderAddress ?? item.SenderId ?? item.Id;
                int position = list.FindIndex(existing => existing.Glyph == glyph);
                if (position < 0)
                {
                    list.Add((glyph, [author], [identity]));
                    continue;
                }
                // A repeat of the same glyph from the same identity is ignored, so two thumbs-up
                // from one address list one name.
                if (!list[position].Identities.Add(identity)) continue;
                list[position].Senders.Add(author);
                continue;
            }
            if (!includes(item)) continue;
            kept.Add(item.Id);
            keptCount++;
            // Only a kept message contributes to the date range.
            if (item.Timestamp is { } timestamp)
            {
                // For example, timestamps of 10:05, 09:50 and 10:20 leave FirstTime at 09:50 and
                // LastTime at 10:20. Events without a timestamp are counted but do not widen the
                // range.
                firstTime = firstTime is null || firstTime.Value > timestamp ? timestamp : firstTime;
                lastTime = lastTime is null || lastTime.Value < timestamp ? timestamp : lastTime;
            }
            // A kept reaction still counts and shapes the range, but its quote field is never
            // collected.
            if (IsReaction(item)) continue;
            if (item.Content?.QuotedEventId is { Length: > 0 } quotedId) quoted.Add(quotedId);
        }

        return new MessengerThreadContext(
            conversation, resolveName, reactions, folded, quoted, keptCount, firstTime, lastTime);
    }

    public bool IsFolded(TimelineEvent item) => _folded.Contains(item.Id);

    public void Observe(TimelineEvent item)
    {
        // Only the first observation of a quoted id is kept, and ids no kept message quotes are
        // ignored.
        if (!_quoted.Contains(item.Id) || _originals.ContainsKey(item.Id)) return;
        _originals[item.Id] = new MessengerQuote(
            MessengerEventPresentation.Sender(item, _conversation, _resolveName),
            Shorten(QuoteBody(item)));
    }

    public MessengerQuote? QuoteFor(TimelineEvent item)
    {
        // Reactions never show a quote.
        if (IsReaction(item)) return null;
        if (item.Content?.QuotedEventId is { } id && _originals.TryGetValue(id, out MessengerQuote? observed))
            return observed;
        // Fall back to the quote text stored with the message, or a placeholder
        // when the quoted original was not observed.
        if (Field(item, "quotedText") is { } text)
            return new MessengerQuote(Field(item, "quotedSender") ?? string.Empty, Shorten(text));
        if (item.Content?.QuotedEventId is not null)
            return new MessengerQuote(Field(item, "quotedSender") ?? string.Empty, "An earlier message");
        return null;
    }

    public string? ReactionsLine(TimelineEvent item)
    {
        var parts = new List<string>();
        if (_reactions.TryGetValue(item.Id, out List<(string Glyph, List<string> Senders, HashSet<string> Identities)>? reactions))
            parts.AddRange(reactions.Select(reaction => $"{reaction.Glyph} {string.Join(", ", reaction.Senders)}"));
        // Stored reactions are newline-separated lines of a glyph, a tab and the senders. "❤\tA,
        // B" becomes "❤ A, B", and a line with no tab or empty senders shows the glyph alone.
        if (Field(item, "reactions") is { } stored)
            foreach (string line in stored.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] tally = line.Split('\t', 2);
                parts.Add(tally.Length == 2 && tally[1].Length > 0 ? tally[0] + " " + tally[1] : tally[0]);
            }
        // Folded and stored reactions are combined, and the result is null only when neither
        // source has anything.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    public static string UnfoldedReactionBody(TimelineEvent item) => "Reacted " + ReactionGlyph(item) + " to a message";
    public static bool IsReaction(TimelineEvent item) => item.Kind == TimelineEventKind.Reaction;

    private static string ReactionGlyph(TimelineEvent item)
    {
        string body = MessengerEventPresentation.Body(item);
        // An empty body, or the literal "Reaction", falls back to a thumbs-up glyph.
        return body.Length > 0 && !body.Equals("Reaction", StringComparison.Ordinal) ? body : "👍";
    }

    private static string QuoteBody(TimelineEvent item)
    {
        // Tried in this order: deleted marker, body text, attachment labels, then the kind word.
        if (item.IsDeleted) return "Message deleted";
        string body = MessengerEventPresentation.Body(item);
        if (body.Length > 0) return body;
        var attachments = item.Content?.Attachments ?? [];
        return attachments.Count > 0
            ? "📎 " + string.Join(", ", attachments.Select(MessengerEventPresentation.AttachmentLabel))
            : MessengerEventPresentation.KindWord(item.Kind);
    }

    /// <summary>
    /// Line endings become spaces before measuring. Longer text is cut on text-element boundaries,
    /// so combining marks and surrogate pairs are not split, and the cut text gets an ellipsis.
    /// </summary>
    private static string Shorten(string value)
    {
        string text = value.ReplaceLineEndings(" ").Trim();
        if (text.Length <= QuoteLength) return text;
        int length = 0;
        var elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            int next = elements.ElementIndex + elements.GetTextElement().Length;
            // Stops once the kept length would pass 159, leaving room for the ellipsis. A
            // 200-character ASCII text keeps 159 characters plus "…", which makes 160.
            if (next > QuoteLength - 1) break;
            length = next;
        }
        return text[..length].TrimEnd() + "…";
    }

    /// <summary>
    /// Reads the event's own AppFields first, then those on Content, and a blank value counts as
    /// missing in both.
    /// </summary>
    private static string? Field(TimelineEvent item, string key) =>
        item.AppFields.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : item.Content?.AppFields.TryGetValue(key, out string? nested) == true &&
              !string.IsNullOrWhiteSpace(nested)
                ? nested
                : null;
}
