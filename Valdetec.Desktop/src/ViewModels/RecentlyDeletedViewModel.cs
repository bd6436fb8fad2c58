using System.Globalization;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Recently Deleted folder as a page of its own. On iOS 16 and later the iPhone keeps a deleted
/// message for 30 days before removing it for good. Each conversation is grouped under its own header,
/// with its deleted messages beneath it.
/// </summary>
public sealed class RecentlyDeletedViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Most messages the page will hold. Load keeps the first this many of its input, which it
    /// expects newest-first, so these are the most recently deleted.
    /// </summary>
    internal const int Limit = 5000;

    /// <summary>
    /// Every property that depends on the state or on Items. Rebuild raises a change for each one,
    /// so the page refreshes after Load, Fail or a date change.
    /// </summary>
    private static readonly string[] StateProperties =
    [
        nameof(TotalCount), nameof(HasAny), nameof(IsReading), nameof(RowCaption), nameof(CountText),
        nameof(ExplanationText), nameof(HasExplanation), nameof(ShowList), nameof(ShowNone),
        nameof(ShowNoneInDates), nameof(EmptyTitle), nameof(EmptyText),
    ];

    private readonly DateFilterViewModel _dateFilter;

    /// <summary>
    /// The state stays Reading until Load or Fail is called.
    /// </summary>
    private State _state = State.Reading;
    private string? _systemVersion;
    private bool _isCapped;
    private IReadOnlyList<Group> _groups = [];

    public RecentlyDeletedViewModel(DateFilterViewModel dateFilter)
    {
        ArgumentNullException.ThrowIfNull(dateFilter);
        _dateFilter = dateFilter;
    }

    /// <summary>What is currently showing: conversation headers and the messages under them.</summary>
    public AvaloniaList<object> Items { get; } = new();

    /// <summary>How many deleted messages are on file, before any date is picked.</summary>
    public int TotalCount { get; private set; }

    public bool HasAny => TotalCount > 0;

    public bool IsReading => _state == State.Reading;

    public string RowCaption => _state switch
    {
        State.Reading => "Reading…",
        State.Kept => SizeFormat.Count(TotalCount, "message"),
        State.BeforeFolder => "Not before iOS 16",
        State.Failed => "Could not be read",
        _ => "None",
    };

    public string CountText
    {
        get
        {
            if (!HasAny)
            {
                return string.Empty;
            }
            // After a date filter, shown can be less than TotalCount. If the two are equal, no
            // date excluded anything.
            var shown = Items.OfType<BubbleViewModel>().Count();
            var conversations = Items.OfType<DeletedConversationHeaderViewModel>().Count();
            var text = shown == TotalCount
                ? SizeFormat.Count(TotalCount, "message") + " from " + SizeFormat.Count(conversations, "conversation")
                : SizeFormat.Count(shown) + " of " + SizeFormat.Count(TotalCount, "message") + " in these dates";
            // This note appears only when the input exceeded Limit.
            return _isCapped ? text + " · the most recently deleted" : text;
        }
    }

    public const string KeptFor = "Your iPhone keeps deleted messages for up to 30 days after you delete them, then removes them for good.";

    public const string Explanation = "Your iPhone keeps deleted messages for up to 30 days after you delete them, then removes them for good. " +
                                      "These were still there when this backup was made.";

    public string ExplanationText => _state switch
    {
        State.Kept => Explanation,
        State.None => KeptFor,
        _ => string.Empty,
    };

    public bool HasExplanation => ExplanationText.Length > 0;

    public bool ShowList => Items.Count > 0;

    /// <summary>
    /// This is also true after Fail, because TotalCount is then zero. EmptyTitle and EmptyText tell
    /// the cases apart.
    /// </summary>
    public bool ShowNone => !IsReading && !HasAny;

    /// <summary>
    /// There are deleted messages, but the picked dates exclude every one.
    /// </summary>
    public bool ShowNoneInDates => HasAny && Items.Count == 0;

    public string EmptyTitle => _state switch
    {
        State.BeforeFolder => "No Recently Deleted in this backup",
        State.Failed => "Recently Deleted could not be read",
        _ => "No recently deleted messages",
    };

    public string EmptyText => _state switch
    {
        State.BeforeFolder =>
            $"This backup was made on iOS {_systemVersion}. The iPhone has kept deleted messages for " +
            $"30 days since iOS 16; before that, a deleted message was removed at once. Some may still be found on the {"Deleted items"} page.",
        State.Failed => "The rest of your messages are not affected.",
        _ => "Nothing had been deleted in the 30 days before this backup was made, or Recently Deleted had been emptied on the iPhone.",
    };

    /// <summary>
    /// Loads what the folder held. <paramref name="deleted"/> is already newest-first, and the page
    /// keeps that order. A conversation that the conversation list shows can be jumped to from each
    /// of its messages; the rest are described from the deleted messages alone.
    /// </summary>
    internal void Load(
        IReadOnlyList<DeletedMessage> deleted,
        string? systemVersion,
        Func<long, ConversationRowViewModel?> listedConversation,
        Func<Conversation, ConversationRowViewModel> describeConversation,
        Func<Message, Conversation, BubbleViewModel> createBubble,
        Action<DeletedMessage> showInConversation)
    {
        ArgumentNullException.ThrowIfNull(deleted);

        _systemVersion = systemVersion;

        //Show no more than Limit messages, the most recently deleted, and keep that order; a
        //conversation opens once, where its newest deleted message falls in that order.
        _isCapped = deleted.Count > Limit;
        var shown = _isCapped ? deleted.Take(Limit) : deleted;

        var chatOrder = new List<long>();
        var byChat = new Dictionary<long, List<DeletedMessage>>();
        foreach (var item in shown)
        {
            if (!byChat.TryGetValue(item.ChatRowId, out var messages))
            {
                messages = [];
                byChat[item.ChatRowId] = messages;
                // Conversations are ordered by first sight in newest-first input, which is by
                // their most recently deleted message.
                chatOrder.Add(item.ChatRowId);
            }
            messages.Add(item);
        }

        var groups = new List<Group>(chatOrder.Count);
        foreach (var chatRowId in chatOrder)
        {
            //Oldest first within the conversation; a message with no time sorts first, and ties
            //are broken by row id so the order is the same every time.
            var group = byChat[chatRowId]
                .OrderBy(item => item.Message.Time ?? DateTimeOffset.MinValue)
                .ThenBy(item => item.Message.RowId)
                .ToList();
            var listed = listedConversation(chatRowId);
            var row = listed ?? describeConversation(Unlisted(chatRowId, group));
            var bubbles = group.Select(item =>
            {
                var bubble = createBubble(item.Message, row.Conversation);
                bubble.IsInRecentlyDeleted = true;
                //Showing the message in its conversation is only possible where that
                //conversation is in the list.
                bubble.ShowInConversationCommand = listed == null
                    ? null
                    : new RelayCommand(() => showInConversation(item));
                return bubble;
            }).ToList();
            groups.Add(new Group(row, listed != null, bubbles));
        }

        // The new groups are fully built before the old bubbles are released. If a callback throws
        // partway, the page still shows the old groups intact.
        DisposeBubbles();
        _groups = groups;
        // This counts the capped set, not the input. With 6000 deleted messages, TotalCount is
        // 5000.
        TotalCount = groups.Sum(group => group.Bubbles.Count);
        // BeforeFolder applies only when nothing was found. A pre-16 backup that does hold
        // messages still shows them as Kept.
        _state = TotalCount > 0 ? State.Kept
            : PredatesFolder(systemVersion) ? State.BeforeFolder
            : State.None;
        Rebuild();
    }

    internal void Fail()
    {
        DisposeBubbles();
        _groups = [];
        TotalCount = 0;
        _state = State.Failed;
        Rebuild();
    }

    internal void ApplyDateFilter() => Rebuild();

    /// <summary>
    /// Everything the folder shows, by conversation as the page has it, for export.
    /// </summary>
    internal IReadOnlyList<TranscriptExporter.DeletedConversation> ExportConversations() =>
        _groups.Select(group => new TranscriptExporter.DeletedConversation(
            group.Row.DisplayName,
            group.Row.Conversation.Participants,
            group.Row.Conversation.IsGroup,
            group.Bubbles.Select(bubble => bubble.Message).ToList())).ToList();

    public void Dispose() => DisposeBubbles();

    private void DisposeBubbles()
    {
        foreach (var group in _groups)
        {
            foreach (var bubble in group.Bubbles)
            {
                bubble.Unrealize();
            }
        }
    }

    private void Rebuild()
    {
        var items = new List<object>();
        foreach (var group in _groups)
        {
            var shown = group.Bubbles.Where(bubble => _dateFilter.Includes(bubble.Message.Time)).ToList();
            if (shown.Count == 0)
            {
                continue;
            }
            // Only the first header on the page gets the smaller top margin.
            items.Add(new DeletedConversationHeaderViewModel(group.Row, shown.Count, group.IsListed, items.Count == 0));

            // This resets for each conversation, so every group opens with its own day marker. A
            // message with no time gets no marker and does not reset it.
            DateTimeOffset? markedDay = null;
            foreach (var bubble in shown)
            {
                // Messages are grouped by local calendar day. The marker sits at local midnight of
                // that day.
                var day = bubble.Message.Time?.LocalDateTime.Date;
                var marker = day == null ? (DateTimeOffset?)null : new DateTimeOffset(day.Value);
                if (marker != null && marker != markedDay)
                {
                    markedDay = marker;
                    items.Add(new DayMarkerViewModel(marker.Value));
                }
                items.Add(bubble);
            }
        }

        Items.Clear();
        Items.AddRange(items);
        // This runs once the list is complete, including the headers and day markers.
        BubbleViewModel.MarkRuns(Items);
        foreach (var property in StateProperties)
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Describes a conversation the list does not show from its deleted messages alone: it is named
    /// after the distinct senders other than the owner.
    /// </summary>
    private static Conversation Unlisted(long chatRowId, IReadOnlyList<DeletedMessage> messages)
    {
        // Senders are kept in order of first appearance, oldest message first. Ids that differ
        // only in case count as different people.
        var senders = messages
            .Where(item => !item.Message.IsFromMe && !string.IsNullOrEmpty(item.Message.SenderId))
            .Select(item => item.Message.SenderId ?? string.Empty)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // The service is taken from the first message that has a non-blank one, or null if none
        // does.
        var service = messages.Select(item => item.Message.Service)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return new Conversation(
            chatRowId,
            senders.Count == 0 ? "Deleted conversation" : string.Join(", ", senders),
            service,
            senders,
            senders.Count > 1,
            messages.Count,
            messages.Max(item => item.Message.Time),
            null,
            false);
    }

    /// <summary>True where the backup was made before iOS 16. "15.8.4" is 15.</summary>
    private static bool PredatesFolder(string? systemVersion)
    {
        // "15.8.4" splits to "15", giving 15, which is true. "16.0" gives false. A null or
        // unparseable version gives false, so an unknown version counts as None. NumberStyles.None
        // rejects signs and spaces.
        var major = systemVersion?.Split('.')[0];
        return int.TryParse(major, NumberStyles.None, CultureInfo.InvariantCulture, out var version) && version < 16;
    }

    /// <summary>
    /// One conversation's part of the folder: its heading, and the messages deleted from it,
    /// kept together so each heading can say how many there are.
    /// </summary>
    private sealed record Group(ConversationRowViewModel Row, bool IsListed, IReadOnlyList<BubbleViewModel> Bubbles);

    private enum State
    {
        Reading,
        Kept,
        None,
        BeforeFolder,
        Failed,
    }
}

/// <summary>
/// The heading that opens one conversation's part of the Recently Deleted folder, saying how many
/// deleted messages follow.
/// </summary>
public sealed class DeletedConversationHeaderViewModel
{
    public DeletedConversationHeaderViewModel(ConversationRowViewModel conversation, int count, bool isListed, bool isFirst)
    {
        Conversation = conversation;
        _count = count;
        _isListed = isListed;
        _isFirst = isFirst;
    }

    private readonly int _count;
    private readonly bool _isListed;
    private readonly bool _isFirst;

    /// <summary>The conversation this part of the folder holds.</summary>
    public ConversationRowViewModel Conversation { get; }

    public string Caption => _isListed
        ? SizeFormat.Count(_count, "deleted message")
        : SizeFormat.Count(_count, "deleted message") + " · nothing else is left in this conversation";

    /// <summary>
    /// The first header is set 4 from the top. Later headers get 22, separating them from the
    /// previous conversation.
    /// </summary>
    public Avalonia.Thickness Margin => _isFirst ? new Avalonia.Thickness(0, 4, 0, 0) : new Avalonia.Thickness(0, 22, 0, 0);
}
