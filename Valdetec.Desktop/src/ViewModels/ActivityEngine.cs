using Valdetec.Core.Activity;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Reads one backup's activity into an <see cref="ActivityLog"/>: messages, other apps' chats,
/// calls, voicemail, photos, notes and web visits, each event tied to the person of Contacts it
/// was with where the address book knows them. The sections are read one after another in the
/// background; after each, <see cref="Current"/> holds everything read so far and
/// <see cref="Changed"/> is raised, on the thread that did the reading.
/// </summary>
public sealed class ActivityEngine : IAsyncDisposable
{
    private readonly ICategoryRegistry _categories;
    private readonly IMessengerAdapterRegistry _messengers;
    private readonly AddressBookNames _names;
    private readonly Func<MessengerAppId, string> _appName;
    private readonly TimeZoneInfo _zone;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Without this flag, code awaiting Completion could run inline inside TrySetResult on the
    /// reading thread.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards only the start of the reading, not the data it collects.
    /// </summary>
    private readonly Lock _gate = new();
    private Task? _reading;

    // What has been read so far. Only the reading task writes these.
    private readonly List<ActivityEvent> _events = [];
    private readonly List<ActivityPerson> _people = [];
    private readonly Dictionary<string, int> _peopleByKey = new(StringComparer.Ordinal);
    private readonly List<ActivityConversation> _conversations = [];
    private readonly List<ActivitySourceBlock> _blocks = [];
    private readonly List<ActivitySourceStatus> _sources = [];
    private HandleResolver? _resolver;

    public ActivityEngine(ICategoryRegistry categories, IMessengerAdapterRegistry messengers, AddressBookNames names,
        Func<MessengerAppId, string> messengerName, TimeZoneInfo? timeZone)
    {
        ArgumentNullException.ThrowIfNull(categories);
        _categories = categories;
        _messengers = messengers;
        _names = names ?? AddressBookNames.None;
        _appName = messengerName;
        _zone = timeZone ?? TimeZoneInfo.Local;
        // Current is never null; before Start it is an empty, incomplete log.
        Current = Build(isComplete: false);
    }

    /// <summary>Everything read so far.</summary>
    public ActivityLog Current { get; private set; }

    /// <summary>Raised after each section is read, and as it starts.</summary>
    public event EventHandler? Changed;

    /// <summary>Completes once every section has been read, or the reading was stopped.</summary>
    public Task Completion => _completion.Task;

    /// <summary>Begins reading; later calls do nothing.</summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            // The ??= under the lock means that two concurrent Start calls still launch a single
            // task.
            _reading ??= Task.Run(() => ReadAllAsync(_stop.Token));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the reading stop at its next token check instead of running to
        // the end.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_reading is { } reading)
        {
            try
            {
                await reading.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Whatever stopped the reading has already been handed on through Completion.
            }
        }

        // The source is disposed only once the reading is over, because the reading still holds
        // its token.
        _stop.Dispose();
    }

    private async Task ReadAllAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The order of the plan is the order in which sections are read. Entry i of the plan
            // is also entry i of _sources, which is why the loop below indexes both with the same
            // number.
            List<(ActivitySource Source, string Title, Func<ActivitySource, string, CancellationToken, Task<long>>? Read)> plan = [];
            void Plan<T>(ActivityKind kind, string title, Func<T, ActivitySource, string, CancellationToken, Task<long>> read)
                where T : class, ICategoryProvider
            {
                T? provider = _categories.Find<T>();
                // A category the backup lacks still gets an entry, without a reader, so it shows
                // as Unavailable instead of vanishing.
                plan.Add((new ActivitySource(kind), title, provider is null ? null : (source, name, token) => read(provider, source, name, token)));
            }

            Plan<IMessagesProvider>(ActivityKind.Message, "Messages", ReadMessagesAsync);
            Plan<ICallHistoryProvider>(ActivityKind.Call, "Calls", ReadCallsAsync);
            Plan<IVoicemailProvider>(ActivityKind.Voicemail, "Voicemail", ReadVoicemailAsync);
            foreach (IMessengerAdapter adapter in await HeldAppsAsync(cancellationToken).ConfigureAwait(false))
            {
                plan.Add((new ActivitySource(ActivityKind.Messenger, adapter.App), _appName(adapter.App),
                    (source, name, token) => ReadMessengerAsync(adapter, source, name, token)));
            }

            Plan<IPhotosProvider>(ActivityKind.Photo, "Photos", ReadPhotosAsync);
            Plan<INotesProvider>(ActivityKind.Note, "Notes", ReadNotesAsync);
            Plan<ISafariProvider>(ActivityKind.WebVisit, "Web history", ReadWebAsync);
            foreach (var (source, title, _) in plan)
            {
                // Every section is listed as Waiting before any is read, so the first published
                // log already shows the full list.
                _sources.Add(new ActivitySourceStatus(source, title, ActivitySourceState.Waiting));
            }

            // The resolver is loaded before any section is read, so Person merges handles into
            // Contacts cards from the very first event.
            _resolver = await _names.GetAsync(cancellationToken).ConfigureAwait(false);
            for (int index = 0; index < plan.Count; index++)
            {
                var (source, title, read) = plan[index];
                if (read is null)
                {
                    _sources[index] = _sources[index] with { State = ActivitySourceState.Unavailable, Problem = "This backup has none." };
                    continue;
                }

                _sources[index] = _sources[index] with { State = ActivitySourceState.Reading };
                // Publishing as the section starts lets the view show it as Reading.
                Publish(isComplete: false);
                // Events are counted by difference. On failure, the events already added stay in
                // the log and are counted.
                int before = _events.Count;
                try
                {
                    long undated = await read(source, title, cancellationToken).ConfigureAwait(false);
                    _sources[index] = _sources[index] with { State = ActivitySourceState.Read, Count = _events.Count - before, Undated = undated };
                }
                catch (Exception exception) when (exception is BackupException or IOException or InvalidOperationException
                    or MessengerContentUnavailableException or Microsoft.Data.Sqlite.SqliteException)
                {
                    _sources[index] = _sources[index] with
                    {
                        State = ActivitySourceState.Failed, Count = _events.Count - before,
                        Problem = title + " could not be read: " + exception.Message, Error = exception,
                    };
                }
            }

            Publish(isComplete: true);
            _completion.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            // The exception is rethrown so that the reading task itself also ends cancelled.
            _completion.TrySetCanceled(cancellationToken);
            throw;
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
            throw;
        }
    }

    /// <summary>The other messaging apps whose store this backup holds in a form they read.</summary>
    private async Task<List<IMessengerAdapter>> HeldAppsAsync(CancellationToken cancellationToken)
    {
        List<IMessengerAdapter> held = [];
        // Apple's own Messages are read once, as messages, not again as another app's chats.
        foreach (IMessengerAdapter adapter in (_messengers?.Adapters ?? []).Where(adapter => adapter.App is not (MessengerAppId.Unknown
            or MessengerAppId.None or MessengerAppId.AppleMessages or MessengerAppId.Messages or MessengerAppId.IMessage)))
        {
            try
            {
                // Adapters that do not recognise the store's schema are left out entirely.
                if ((await adapter.ProbeAsync(cancellationToken).ConfigureAwait(false)).SchemaState == MessengerSchemaState.Recognized)
                {
                    held.Add(adapter);
                }
            }
            catch (Exception exception) when (exception is BackupException or IOException or MessengerContentUnavailableException)
            {
                // An app whose store cannot even be looked at has nothing to show here.
            }
        }

        return held;
    }

    private async Task<long> ReadMessagesAsync(IMessagesProvider provider, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        ActivityTexts texts = new();
        int block = AddBlock(new ActivitySourceBlock { Source = source, Texts = texts });
        long undated = 0;
        foreach (Conversation conversation in await provider.ListConversationsAsync(cancellationToken).ConfigureAwait(false))
        {
            // -1 means the conversation has no single partner: it is a group, or it does not have
            // exactly one participant.
            int partner = conversation.IsGroup || conversation.Participants.Count != 1 ? -1 : Person(conversation.Participants[0]);
            int thread = AddConversation(new ActivityConversation(null, conversation.ChatRowId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                // A one-to-one thread without a name of its own goes by its partner's name, as the Messages list shows it.
                partner >= 0 && !conversation.HasCustomName ? _people[partner].Name : conversation.DisplayName, conversation.IsGroup, partner));
            await foreach (Message message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false))
            {
                if (message.Time is not { } when)
                {
                    undated++;
                    continue;
                }

                ActivityTraits traits = (conversation.IsGroup ? ActivityTraits.Group : ActivityTraits.None)
                    | (message.Attachments.Count > 0 ? ActivityTraits.Attachment : ActivityTraits.None)
                    | (message.IsSystemEvent ? ActivityTraits.Notice : ActivityTraits.None)
                    | (message.Service ?? conversation.Service) switch
                    {
                        "iMessage" => ActivityTraits.IMessage,
                        "SMS" => ActivityTraits.Sms,
                        "RCS" => ActivityTraits.Rcs,
                        _ => ActivityTraits.None,
                    };
                // Outgoing messages count for the partner. Incoming messages without a sender id
                // fall back to the partner, which is -1 in a group.
                int person = message.IsFromMe ? partner : message.SenderId is { } sender ? Person(sender) : partner;
                Add(block, when, message.RowId, person, thread, texts.Add(message.Text ?? string.Empty), ActivityKind.Message,
                    message.IsFromMe ? ActivityDirection.Outgoing : ActivityDirection.Incoming, traits);
            }

            // Publishing after each conversation shows progress through a long message store.
            Publish(isComplete: false);
        }

        texts.Trim();
        return undated;
    }

    private async Task<long> ReadMessengerAsync(IMessengerAdapter adapter, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        ActivityTexts texts = new();
        List<string> ids = [];
        int block = AddBlock(new ActivitySourceBlock { Source = source, AppName = title, Texts = texts, TextIds = ids });
        long undated = 0;
        Dictionary<string, int> threads = new(StringComparer.Ordinal);
        // A one-to-one thread's partner, as Messages has it: what was sent there counts for them.
        Dictionary<string, int> partners = new(StringComparer.Ordinal);
        MessengerCursor? cursor = null;
        do
        {
            // Conversations are fetched in pages of 200 until the cursor runs out; they are used
            // only to find partners.
            MessengerPage<ConversationSummary> page = await adapter.ListConversationsAsync(null!, cursor!, 200, cancellationToken).ConfigureAwait(false);
            foreach (ConversationSummary conversation in page.Items.Where(item => item.Kind != MessengerConversationKind.Group && item.Participants.Count == 1))
            {
                partners[conversation.Id] = Person(conversation.Participants[0]);
            }

            cursor = page.Next;
        }
        while (cursor is not null);

        await foreach (MessengerSearchDocument document in adapter.EnumerateSearchDocumentsAsync(cancellationToken).ConfigureAwait(false))
        {
            if (document.Timestamp is not { } when)
            {
                undated++;
                continue;
            }

            int partner = partners.GetValueOrDefault(document.ConversationId, -1);
            // A conversation is added when its first dated document arrives. A thread with no
            // dated document never gets an entry.
            if (!threads.TryGetValue(document.ConversationId, out int thread))
            {
                thread = AddConversation(new ActivityConversation(adapter.App, document.ConversationId, null, false, partner));
                threads[document.ConversationId] = thread;
            }

            int person = document.IsFromOwner || string.IsNullOrWhiteSpace(document.Sender) ? partner : Person(document.Sender);
            // Documents have string ids. The event's source id is the document's position in ids,
            // and the TextId trait marks that.
            ids.Add(document.Id);
            Add(block, when, ids.Count - 1, person, thread, texts.Add(document.SearchText), ActivityKind.Messenger,
                document.IsFromOwner ? ActivityDirection.Outgoing : ActivityDirection.Incoming,
                ActivityTraits.TextId | (document.MediaTypes.Count > 0 ? ActivityTraits.Attachment : ActivityTraits.None));
        }

        texts.Trim();
        return undated;
    }

    private async Task<long> ReadCallsAsync(ICallHistoryProvider provider, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        IReadOnlyList<CallRecord> calls = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
        int block = AddBlock(new ActivitySourceBlock { Source = source, Calls = calls });
        return ForEachDated(calls, call => call.When, (index, call, when) =>
        {
            // A call counts as answered only when it lasted more than zero seconds.
            ActivityTraits traits = (call.Kind.Contains("FaceTime", StringComparison.OrdinalIgnoreCase) ? ActivityTraits.FaceTime : ActivityTraits.None)
                | (call.DurationSeconds > 0 ? ActivityTraits.Answered : ActivityTraits.None);
            // Every direction other than incoming or outgoing is shown as missed.
            Add(block, when, index, Person(call.Address), -1, -1, ActivityKind.Call, call.Direction switch
            {
                CallDirection.Incoming => ActivityDirection.Incoming,
                CallDirection.Outgoing => ActivityDirection.Outgoing,
                _ => ActivityDirection.Missed,
            }, traits);
        });
    }

    private async Task<long> ReadVoicemailAsync(IVoicemailProvider provider, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        IReadOnlyList<VoicemailRecord> voicemails = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
        int block = AddBlock(new ActivitySourceBlock { Source = source, Voicemails = voicemails });
        return ForEachDated(voicemails, voicemail => voicemail.When, (index, voicemail, when) =>
            Add(block, when, index, Person(voicemail.From), -1, -1, ActivityKind.Voicemail, ActivityDirection.Incoming, ActivityTraits.None));
    }

    private async Task<long> ReadPhotosAsync(IPhotosProvider provider, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        IReadOnlyList<PhotoAsset> assets = await provider.ListAssetsAsync(PhotoScope.Library, cancellationToken).ConfigureAwait(false);
        ActivityTexts texts = new();
        int block = AddBlock(new ActivitySourceBlock { Source = source, Texts = texts });
        long undated = ForEachDated(assets, asset => asset.Taken, (_, asset, when) =>
        {
            ActivityTraits traits = (asset.Kind == AssetKind.Video ? ActivityTraits.Video : ActivityTraits.None)
                | (asset.IsFavorite ? ActivityTraits.Favorite : ActivityTraits.None);
            // Photos use the asset's own id as the source id, not its position in the list.
            Add(block, when, asset.Id, -1, -1, texts.Add(asset.FileName), ActivityKind.Photo, ActivityDirection.None, traits);
        });
        texts.Trim();
        return undated;
    }

    private async Task<long> ReadNotesAsync(INotesProvider provider, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        IReadOnlyList<NoteRecord> notes = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
        int block = AddBlock(new ActivitySourceBlock { Source = source, Notes = notes });
        // A note stands at its last change, or at its creation when it was never changed.
        return ForEachDated(notes, note => note.ModifiedAt ?? note.CreatedAt, (index, _, when) =>
            Add(block, when, index, -1, -1, -1, ActivityKind.Note, ActivityDirection.None, ActivityTraits.None));
    }

    private async Task<long> ReadWebAsync(ISafariProvider provider, ActivitySource source, string title, CancellationToken cancellationToken)
    {
        // Only what was visited has a moment to stand at; bookmarks and the reading list without a visit do not.
        SafariBookmark[] visits = [.. (await provider.ListAsync(cancellationToken).ConfigureAwait(false)).Where(page => page.VisitedAt is not null)];
        int block = AddBlock(new ActivitySourceBlock { Source = source, Pages = visits });
        for (int index = 0; index < visits.Length; index++)
        {
            Add(block, visits[index].VisitedAt!.Value, index, -1, -1, -1, ActivityKind.WebVisit, ActivityDirection.None, ActivityTraits.None);
        }

        // Visits without a time were filtered out above, so none are undated.
        return 0;
    }

    /// <summary>Hands each record that has a time to <paramref name="add"/>, with its index; returns how many had none.</summary>
    private static long ForEachDated<T>(IReadOnlyList<T> records, Func<T, DateTimeOffset?> time, Action<int, T, DateTimeOffset> add)
    {
        long undated = 0;
        for (int index = 0; index < records.Count; index++)
        {
            if (time(records[index]) is { } when)
            {
                add(index, records[index], when);
            }
            else
            {
                undated++;
            }
        }

        return undated;
    }

    private int AddBlock(ActivitySourceBlock block)
    {
        _blocks.Add(block);
        return _blocks.Count - 1;
    }

    private void Add(int block, DateTimeOffset when, long sourceId, int person, int conversation, int text, ActivityKind kind,
        ActivityDirection direction, ActivityTraits traits)
    {
        // The day is taken in the engine's time zone. For example, 23:30 UTC in a zone at UTC+2 is
        // 01:30 the next day, so the event falls on the next day.
        int day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(when, _zone).DateTime).DayNumber;
        _events.Add(new ActivityEvent(when.UtcTicks, sourceId, day, person, conversation, text, kind, direction, traits, (byte)block));
    }

    private int AddConversation(ActivityConversation conversation)
    {
        _conversations.Add(conversation);
        return _conversations.Count - 1;
    }

    /// <summary>
    /// The profile a handle belongs to: the Contacts card it resolves to, so one person's numbers
    /// and addresses count as one, or else the handle itself.
    /// </summary>
    private int Person(string handle)
    {
        if (string.IsNullOrWhiteSpace(handle))
        {
            return -1;
        }

        Contact? contact = _resolver?.ResolveContact(handle);
        // A resolved handle keys on the Contacts card, so all of a person's numbers and addresses
        // share one profile. An unresolved handle keys on its trimmed text, compared ordinally.
        string key = contact is not null ? "contact:" + contact.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : "handle:" + handle.Trim();
        if (_peopleByKey.TryGetValue(key, out int index))
        {
            ActivityPerson known = _people[index];
            // Each spelling of a handle is recorded once, ignoring case.
            if (!known.Handles.Contains(handle, StringComparer.OrdinalIgnoreCase))
            {
                _people[index] = known with { Handles = [.. known.Handles, handle] };
            }

            return index;
        }

        _people.Add(new ActivityPerson(key, contact?.DisplayName ?? handle.Trim(), [handle], contact?.Id));
        _peopleByKey[key] = _people.Count - 1;
        return _people.Count - 1;
    }

    private void Publish(bool isComplete)
    {
        Current = Build(isComplete);
        // Changed is raised on the reading thread; handlers must move to the UI thread themselves.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A log over a copy of what has been read, newest event first.</summary>
    private ActivityLog Build(bool isComplete)
    {
        // The published log works on copies, so it does not change while reading continues.
        ActivityEvent[] events = [.. _events];
        // The log is ordered newest first by UTC. The sort is not stable, so events with the same
        // time keep no set order.
        Array.Sort(events, static (left, right) => right.UtcTicks.CompareTo(left.UtcTicks));
        return new ActivityLog(events, [.. _people], [.. _conversations], [.. _blocks], [.. _sources], _zone, _appName, isComplete);
    }
}
