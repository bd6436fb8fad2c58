using System.Globalization;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Messaging;

namespace Valdetec.Core.Search;

/// <summary>
/// Searches one open backup the way the expert tools do: a single chosen word cast through every
/// database at once — messages, contacts, call history, notes, calendar, browser history, deleted
/// rows, Health records, and the files themselves.
///
/// Each section is searched on its own, keeps at most a limit of results, and reports how many
/// it found in all.
/// </summary>
public sealed class BackupSearchEngine
{
	public const int DefaultLimit = 50;

	private const int ConversationsListed = 5;

	private readonly ICategoryRegistry _categories;
	private readonly IBackupCatalog _catalog;
	private readonly InstalledAppCatalog _apps;
	private readonly IMessengerSearchService? _messengers;
	private readonly AddressBookNames _names;
	private readonly Func<MessengerAppId, string> _messengerName;

	/// <param name="messengerName">
	/// A display name for a messenger, handed in by whichever build owns each app's own vocabulary
	/// — the one thing a result card naming its app cannot otherwise say.
	/// </param>
	public BackupSearchEngine(
		ICategoryRegistry categories,
		IBackupCatalog? catalog,
		InstalledAppCatalog? apps,
		IMessengerSearchService? messengers,
		AddressBookNames? names,
		Func<MessengerAppId, string>? messengerName = null)
	{
		ArgumentNullException.ThrowIfNull(categories);
		_categories = categories;
		_catalog = catalog;
		_apps = apps ?? InstalledAppCatalog.Empty;
		_messengers = messengers;
		_names = names ?? AddressBookNames.None;
		// Without a naming function, the enum member's own name is shown.
		_messengerName = messengerName ?? (app => app.ToString());
	}

	/// <summary>Whether this backup carries a given kind of data at all — the truth a sidebar is drawn by.</summary>
	public bool Carries(BackupSearchSection section) => section switch
	{
		BackupSearchSection.Messages => _categories.Find<IMessagesProvider>() != null,
		BackupSearchSection.Messengers => _messengers != null,
		BackupSearchSection.Contacts => _categories.Find<IContactsProvider>() != null,
		BackupSearchSection.Calls => _categories.Find<ICallHistoryProvider>() != null,
		BackupSearchSection.Voicemail => _categories.Find<IVoicemailProvider>() != null,
		BackupSearchSection.Notes => _categories.Find<INotesProvider>() != null,
		BackupSearchSection.VoiceMemos => _categories.Find<IVoiceMemosProvider>() != null,
		BackupSearchSection.Calendar => _categories.Find<ICalendarProvider>() != null,
		BackupSearchSection.Browsers => _categories.Find<ISafariProvider>() != null,
		BackupSearchSection.Recovered => _categories.Find<IRecoveredItemsProvider>() != null,
		BackupSearchSection.Health => _categories.Find<IHealthProvider>() != null,
		BackupSearchSection.MoreData => _categories.Find<IDataSetsProvider>() != null,
		BackupSearchSection.Photos => _categories.Find<IPhotosProvider>() != null,
		BackupSearchSection.Apps => true,
		BackupSearchSection.Files => _catalog != null,
		_ => false,
	};

	/// <summary>
	/// Looks one section over and keeps at most <paramref name="limit"/> results;
	/// <paramref name="partial"/> hears of the results found so far where a section is still being indexed.
	/// </summary>
	public Task<SectionSearchResult> SearchAsync(
		BackupSearchSection section,
		SearchWords words,
		int limit = DefaultLimit,
		IProgress<SectionSearchResult>? partial = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(words);
		// The limit must be at least 1.
		ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

		// Unsearchable words give an empty result with no reason, not an unavailable section.
		if (!words.IsSearchable)
			return Task.FromResult(new SectionSearchResult(section, [], 0));

		return section switch
		{
			BackupSearchSection.Messages => GuardAsync(section, () => SearchMessagesAsync(words, limit, partial, cancellationToken)),
			BackupSearchSection.Messengers => GuardAsync(section, () => SearchMessengersAsync(words, limit, partial, cancellationToken)),
			BackupSearchSection.Contacts => GuardAsync(section, () => SearchContactsAsync(words, limit, cancellationToken)),
			BackupSearchSection.Calls => GuardAsync(section, () => SearchCallsAsync(words, limit, cancellationToken)),
			BackupSearchSection.Voicemail => GuardAsync(section, () => SearchVoicemailAsync(words, limit, cancellationToken)),
			BackupSearchSection.Notes => GuardAsync(section, () => SearchNotesAsync(words, limit, cancellationToken)),
			BackupSearchSection.VoiceMemos => GuardAsync(section, () => SearchVoiceMemosAsync(words, limit, cancellationToken)),
			BackupSearchSection.Calendar => GuardAsync(section, () => SearchCalendarAsync(words, limit, cancellationToken)),
			BackupSearchSection.Browsers => GuardAsync(section, () => SearchBrowsersAsync(words, limit, cancellationToken)),
			BackupSearchSection.Recovered => GuardAsync(section, () => SearchRecoveredAsync(words, limit, cancellationToken)),
			BackupSearchSection.Health => GuardAsync(section, () => SearchHealthAsync(words, limit, cancellationToken)),
			BackupSearchSection.MoreData => GuardAsync(section, () => SearchMoreDataAsync(words, limit, partial, cancellationToken)),
			BackupSearchSection.Photos => GuardAsync(section, () => SearchPhotosAsync(words, limit, cancellationToken)),
			BackupSearchSection.Apps => Task.FromResult(SearchApps(words, limit)),
			BackupSearchSection.Files => GuardAsync(section, () => SearchFilesAsync(words, limit, cancellationToken)),
			_ => throw new ArgumentOutOfRangeException(nameof(section), section, null),
		};
	}

	/// <summary>A whole-backup search asks every section at once; one that trips comes back unavailable, with its reason, rather than failing the others.</summary>
	private static async Task<SectionSearchResult> GuardAsync(BackupSearchSection section, Func<Task<SectionSearchResult>> search)
	{
		try
		{
			return await search().ConfigureAwait(false);
		}
		catch (BackupException ex)
		{
			// Only these two kinds of failure turn a section unavailable; any other exception,
			// cancellation among them, still propagates.
			return SectionSearchResult.Unavailable(section, ex.Message);
		}
		catch (MessengerContentUnavailableException ex)
		{
			return SectionSearchResult.Unavailable(section, ex.Message);
		}
	}

	/// <summary>The thing a section is asked through, and why it was not: this build carried none, or what the backup keeps is locked or damaged.</summary>
	private async Task<(T? Provider, string Reason)> ReadyAsync<T>(string noun, CancellationToken cancellationToken) where T : class, ICategoryProvider
	{
		var provider = _categories.Find<T>();
		if (provider is null)
			return (null, $"This build can't read {noun}.");
		var presence = await provider.ProbeAsync(cancellationToken).ConfigureAwait(false);
		// An empty store still hands back its provider, so the section answers with zero results
		// rather than as unavailable.
		return presence.Availability switch
		{
			CategoryAvailability.Available => (provider, ""),
			CategoryAvailability.Empty => (provider, ""),
			CategoryAvailability.Locked => (null, presence.Reason ?? $"The {noun} in this backup are locked to the iPhone they came from."),
			CategoryAvailability.Damaged => (null, presence.Reason ?? $"The {noun} in this backup can't be read."),
			_ => (null, presence.Reason ?? $"This backup has no {noun}."),
		};
	}

	// === Contacts ==========================================================

	private async Task<SectionSearchResult> SearchContactsAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IContactsProvider>("contacts", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Contacts, reason);

		var contacts = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Contacts, contacts, limit, null,
			matches: contact =>
			{
				string[] fields =
				[
					contact.DisplayName, contact.FirstName, contact.MiddleName, contact.LastName,
					contact.Nickname, contact.Organization, contact.Department, contact.JobTitle, contact.Note,
					.. contact.Emails.Select(e => e.Value),
				];
				// Phone numbers go in apart from the text fields, as the calls, voicemail and
				// recovered searches pass their handles.
				string[] numbers = [.. contact.Phones.Select(p => p.Value)];
				return words.Matches(fields, numbers);
			},
			describe: (contact, index) =>
			{
				// The words that matched, as far as a contact card can show them: the first number
				// or address that carries one, else the nickname, the job title, the department or
				// the free-text note — so a phone number quoted by a typed fragment still earns its
				// highlight rather than reading as a hit it cannot explain.
				string? matched = FirstTouched(words, [.. contact.Phones.Select(p => p.Value), .. contact.Emails.Select(e => e.Value), contact.Nickname,
					contact.JobTitle, contact.Department, contact.Note]);
				// With no text match, a digits match on a phone number is tried instead. Otherwise
				// the matched value is looked up among numbers and addresses; a nickname, job
				// title, department or note finds no contact point and is marked as it is.
				var point = matched is null
					? FirstNumber(words, contact.Phones)
					: contact.Phones.Concat(contact.Emails).FirstOrDefault(p => p.Value == matched);
				var snippet = point is not null
					? words.Mark(point.Label is { Length: > 0 } label ? $"{label}: {FormatHandle(point.Value)}" : FormatHandle(point.Value))
					: matched is null ? SearchSnippet.None : words.Mark(matched);
				var detail = Join(contact.Organization, contact.JobTitle);
				// This fallback applies only when nothing else fills the row.
				if (detail.Length == 0 && snippet.IsEmpty)
					// Blank fields of its own, which is what most contact cards are: say so with one
					// of the numbers it carries, so no row reads as an empty space in the list.
					detail = contact.Phones.Concat(contact.Emails).FirstOrDefault() is { } first ? FormatHandle(first.Value) : string.Empty;
				return new BackupSearchHit<Contact>(
					BackupSearchSection.Contacts,
					words.Mark(contact.DisplayName),
					detail,
					snippet,
					null,
					contact,
					index);
			});
	}

	/// <summary>The first of a card's numbers whose digits hold the digits typed, if any were typed.</summary>
	private static ContactPoint? FirstNumber(SearchWords words, IReadOnlyList<ContactPoint> phones)
	{
		var screen = words.Digits;
		// A null means no digits were typed, so no number can be picked by digits.
		if (screen is null)
			return null;
		foreach (var phone in phones)
			if (SearchWords.DigitsOf(phone.Value).Contains(screen))
				return phone;
		return null;
	}

	// === Messages: conversations by their people, then every body ==========

	private async Task<SectionSearchResult> SearchMessagesAsync(
		SearchWords words,
		int limit,
		IProgress<SectionSearchResult>? partial,
		CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IMessagesProvider>("messages", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Messages, reason);

		var names = await NamesAsync(cancellationToken).ConfigureAwait(false);

		var named = new List<BackupSearchHit>();
		var conversationCount = 0;

		// Conversations first, and not only for tidiness: a message whose body quotes the word being
		// searched for and a conversation the word was typed to find are not the same kind of
		// answer, so the two lists say which is which.
		var conversations = await provider.ListConversationsAsync(cancellationToken).ConfigureAwait(false);
		for (var i = 0; i < conversations.Count; i++)
		{
			var conversation = conversations[i];

			// Who the thread is with: the name it is shown by, its own name, the name each
			// participant's card gives them, and the participants' handles themselves.
			var resolvedParticipants = conversation.Participants.Select(handle => names?.ResolveName(handle)).ToArray();
			string?[] people =
			[
				ConversationName(conversation.DisplayName, names),
				conversation.DisplayName,
				.. resolvedParticipants,
				.. conversation.Participants,
			];

			if (!words.Matches(people, conversation.Participants.ToArray()))
				continue;

			conversationCount++;
			// Matching threads are always counted, but at most five are listed, and never more
			// than the limit. A limit of 3 lists at most 3.
			if (named.Count >= Math.Min(limit, ConversationsListed))
				continue;
			var title = ConversationName(conversation.DisplayName, names);
			named.Add(new BackupSearchHit<Conversation>(
				BackupSearchSection.Messages,
				words.Mark(title),
				conversation.IsGroup
					? $"Group conversation · {conversation.MessageCount:N0} messages"
					: $"Conversation · {conversation.MessageCount:N0} messages",
				conversation.IsGroup || !words.Touches(title)
					? words.Mark(string.Join(", ", conversation.Participants.Select(handle => names?.Resolve(handle) ?? PhoneNumberDisplay.Format(handle))))
					: SearchSnippet.None,
				conversation.LastMessageTime,
				conversation,
				i));
		}

		// Then the bodies themselves, asked one beyond the limit so an overflow shows.
		var messages = await provider.SearchAsync(words.Text, limit + 1, false, cancellationToken).ConfigureAwait(false);
		// When the index is incomplete, the bodies found so far are reported first. The search is
		// then asked again with its last argument true, and that answer is the one returned.
		if (!provider.SearchStatus.IsComplete)
		{
			partial?.Report(Rank(messages, isPartial: true) with
			{
				Progress = $"{provider.SearchStatus.IndexedMessages:N0} messages checked so far",
			});
			messages = await provider.SearchAsync(words.Text, limit + 1, true, cancellationToken).ConfigureAwait(false);
		}
		return Rank(messages, isPartial: false);

		SectionSearchResult Rank(IReadOnlyList<MessageHit> hits, bool isPartial)
		{
			// Named threads always take the top rows, and the message bodies only fill what is
			// left. With a limit of 50 and 5 named threads there are 45 rows for bodies; when the
			// named threads alone reach the limit, the room is 0 and no body is shown.
			var room = Math.Max(0, limit - named.Count);
			// Named threads keep the first rows of the section while they last, so the room below is
			// clipped rather than re-ordered behind them.
			var ordered = named.ToList();
			foreach (var hit in hits.Take(room))
			{
				var conversation = ConversationName(hit.ConversationName, names);
				var from = hit.Message.IsFromMe
					? "You"
					: !string.IsNullOrEmpty(hit.Message.SenderId)
						? names?.Resolve(hit.Message.SenderId!) ?? PhoneNumberDisplay.Format(hit.Message.SenderId!)
						: conversation;
				ordered.Add(new BackupSearchHit<MessageHit>(
					BackupSearchSection.Messages,
					SearchSnippet.Plain(conversation),
					from,
					words.Mark(hit.Message.Text),
					hit.Message.Time,
					hit));
			}

			return new SectionSearchResult(
				BackupSearchSection.Messages,
				ordered,
				conversationCount + Math.Min(hits.Count, limit),
				hits.Count > limit,
				null,
				isPartial);
		}
	}

	/// <summary>
	/// A thread's name as shown: a handle becomes the name the address book gives it, else its
	/// number formatted for display; any other name stays as it is.
	/// </summary>
	private static string ConversationName(string name, HandleResolver? names) =>
		!HandleResolver.LooksLikeHandle(name) ? name : names?.Resolve(name) ?? PhoneNumberDisplay.Format(name);

	// === Messengers: the other apps' own decoders ==========================

	/// <summary>
	/// Looks every other app's history up through the one service that indexes them: while its
	/// index is still being built, what it holds so far is reported first, then the search is
	/// asked again once indexing is done.
	/// </summary>
	private async Task<SectionSearchResult> SearchMessengersAsync(
		SearchWords words,
		int limit,
		IProgress<SectionSearchResult>? partial,
		CancellationToken cancellationToken)
	{
		if (_messengers is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Messengers, "This build can't read other apps' messages.");

		_messengers.Start(null);
		// The service is asked for far more than the limit, because its Apple Messages hits are
		// dropped afterwards. A limit of 50 asks for 400 (the floor), a limit of 100 asks for 800.
		var query = new MessengerSearchQuery(words.Text, null, null, null, null, null, null, Math.Max(limit * 8, 400), false);
		var hits = await _messengers.SearchAsync(query, false, cancellationToken).ConfigureAwait(false);
		if (!_messengers.Status.IsComplete)
		{
			partial?.Report(Rank(hits, isPartial: true));
			hits = await _messengers.SearchAsync(query, true, cancellationToken).ConfigureAwait(false);
		}

		// All() is true for an empty list, so a service that indexed no app at all also lands
		// here. The check needs both an empty result and no skipped apps before the section reads
		// as having no data rather than no match.
		if (hits.Count == 0
			&& _messengers.Status.IndexedApps.All(app => app is MessengerAppId.AppleMessages)
			&& _messengers.Status.SkippedApps.Count == 0)
		{
			// Nothing else for the engine to read at all: say that, rather than letting an empty
			// section read as "found nothing" about apps the backup never had.
			return SectionSearchResult.Unavailable(BackupSearchSection.Messengers, "This backup has no readable messages from other apps.");
		}
		return Rank(hits, isPartial: false);

		SectionSearchResult Rank(IReadOnlyList<MessengerSearchHit> hits, bool isPartial)
		{
			// Apple Messages hits are left out here; the Messages section already covers them.
			var others = hits.Where(hit => hit.App is not MessengerAppId.AppleMessages).ToArray();
			var status = _messengers!.Status;
			return new SectionSearchResult(
				BackupSearchSection.Messengers,
				others.Take(limit).Select(hit => new BackupSearchHit<MessengerSearchHit>(
					BackupSearchSection.Messengers,
					SearchSnippet.Plain(hit.IsFromOwner ? "You" : hit.Sender ?? "Unknown sender"),
					_messengerName(hit.App),
					MarkedSnippet(hit.Snippet, words),
					hit.Timestamp,
					hit)).ToArray(),
				Math.Min(others.Length, limit),
				others.Length > limit || hits.Count >= query.Limit,
				null,
				isPartial,
				isPartial ? $"{status.IndexedDocuments:N0} messages checked so far" : null);
		}
	}

	/// <summary>
	/// An indexed snippet that marks its match in [square brackets], turned into a snippet with the
	/// brackets taken out and that range marked — falling back to marking the excerpt in place for
	/// one that carries none.
	/// </summary>
	internal static SearchSnippet MarkedSnippet(string snippet, SearchWords words)
	{
		var text = SearchWords.OneLine(snippet);
		var open = text.IndexOf('[', StringComparison.Ordinal);
		// The search for ']' starts after the '[', so a ']' that comes earlier in the text is
		// ignored.
		var close = open < 0 ? -1 : text.IndexOf(']', open + 1);
		// The brackets are kept only when they enclose at least one character. A missing ']'
		// (close is -1) or an empty "[]" falls back to marking the words in place.
		return open < 0 || close <= open + 1
			? words.Mark(text)
			: new SearchSnippet(
				text[..open] + text[(open + 1)..close] + text[(close + 1)..],
				open,
				close - open - 1);
	}

	// === Calls ==============================================================

	private async Task<SectionSearchResult> SearchCallsAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<ICallHistoryProvider>("calls", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Calls, reason);

		var calls = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Calls, calls, limit, call => call.When,
			matches: call => words.Matches([call.Name, names?.ResolveName(call.Address), call.Address, PhoneNumberDisplay.Format(call.Address),
				call.Location, call.Kind], [call.Address]),
			describe: (call, index) =>
			{
				// The name stored with the call comes before the address book's name.
				var saved = !string.IsNullOrWhiteSpace(call.Name) ? call.Name : names?.ResolveName(call.Address);
				var number = PhoneNumberDisplay.Format(call.Address);
				var direction = call.Direction switch
				{
					CallDirection.Incoming => "Incoming",
					CallDirection.Outgoing => "Outgoing",
					_ => "Missed",
				};
				return new BackupSearchHit<CallRecord>(
					BackupSearchSection.Calls,
					words.Mark(saved ?? number),
					Join(direction, call.Kind, call.Direction == CallDirection.Missed ? null : Duration(call.DurationSeconds)),
					saved is not null
						? words.Mark(Join(number, call.Location))
						: Located(words, call.Location),
					call.When,
					call,
					index);
			});
	}

	/// <summary>The call's location, marked where this search fell in it.</summary>
	private static SearchSnippet Located(SearchWords words, string? location) =>
		string.IsNullOrWhiteSpace(location) ? SearchSnippet.None : words.Mark(location!);

	// === Voicemail ==========================================================

	private async Task<SectionSearchResult> SearchVoicemailAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IVoicemailProvider>("voicemails", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Voicemail, reason);

		var voicemails = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		var transcripts = await provider.ListTranscriptsAsync(cancellationToken).ConfigureAwait(false);
		var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Voicemail, voicemails, limit, voicemail => voicemail.When,
			matches: voicemail => words.Matches([names?.ResolveName(voicemail.From), voicemail.From,
				PhoneNumberDisplay.Format(voicemail.From), transcripts.GetValueOrDefault(voicemail.Id)], [voicemail.From]),
			describe: (voicemail, index) =>
			{
				var saved = names?.ResolveName(voicemail.From);
				var number = PhoneNumberDisplay.Format(voicemail.From);
				var list = voicemail.List switch
				{
					VoicemailList.Spam => "Spam",
					VoicemailList.Deleted => "Deleted",
					_ => null,
				};
				return new BackupSearchHit<VoicemailRecord>(
					BackupSearchSection.Voicemail,
					words.Mark(saved ?? number),
					Join(Duration(voicemail.DurationSeconds), list, voicemail.AudioInBackup ? null : "Recording not in the backup"),
					transcripts.TryGetValue(voicemail.Id, out var transcript)
						? words.Mark(saved is not null ? Join(number, transcript) : transcript)
						: saved is null ? SearchSnippet.None : words.Mark(number),
					voicemail.When,
					voicemail,
					index);
			});
	}

	// === Notes ==============================================================

	private async Task<SectionSearchResult> SearchNotesAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<INotesProvider>("notes", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Notes, reason);

		var notes = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Notes, notes, limit, note => note.ModifiedAt,
			matches: note => words.Matches(note.Title, note.Body ?? note.Snippet, note.Folder),
			describe: (note, index) => new BackupSearchHit<NoteRecord>(
				BackupSearchSection.Notes,
				words.Mark(string.IsNullOrWhiteSpace(note.Title) ? "Untitled note" : note.Title),
				Join(note.Folder, note.IsLocked ? "Locked" : null, note.IsMarkedForDeletion ? "Recently Deleted" : null),
				words.Mark(note.Body ?? note.Snippet),
				note.ModifiedAt,
				note,
				index));
	}

	// === Voice memos ========================================================

	private async Task<SectionSearchResult> SearchVoiceMemosAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IVoiceMemosProvider>("voice memos", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.VoiceMemos, reason);

		var memos = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		var transcripts = await provider.ListTranscriptsAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.VoiceMemos, memos, limit, memo => memo.RecordedAt,
			matches: memo => words.Matches(memo.Title, transcripts.GetValueOrDefault(memo.Id)),
			describe: (memo, index) => new BackupSearchHit<VoiceMemoRecord>(
				BackupSearchSection.VoiceMemos,
				words.Mark(memo.Title),
				Join(Duration(memo.DurationSeconds), memo.IsDeleted ? "Recently Deleted" : memo.Folder,
					memo.AudioInBackup ? null : "Recording not in the backup"),
				transcripts.TryGetValue(memo.Id, out var transcript) ? words.Mark(transcript) : SearchSnippet.None,
				memo.RecordedAt,
				memo,
				index));
	}

	// === Calendar ===========================================================

	private async Task<SectionSearchResult> SearchCalendarAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<ICalendarProvider>("calendar events", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Calendar, reason);

		var events = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Calendar, events, limit, item => item.Start,
			matches: item => words.Matches(
				[item.Title, item.Location, item.Notes, item.Url, item.Organizer, item.CalendarName,
				 .. item.Participants ?? [],
				 .. (item.Attendees ?? []).Select(a => a.Name),
				 .. (item.Attendees ?? []).Select(a => a.Address)]),
			describe: (item, index) => new BackupSearchHit<CalendarEvent>(
				BackupSearchSection.Calendar,
				words.Mark(string.IsNullOrWhiteSpace(item.Title) ? "Untitled event" : item.Title),
				Join(item.CalendarName, item.Location),
				FirstMarked(words, item.Notes, item.Url, item.Organizer,
					string.Join(", ", item.Participants ?? [])),
				item.Start,
				item,
				index));
	}

	// === Browser ============================================================

	private async Task<SectionSearchResult> SearchBrowsersAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<ISafariProvider>("browser data", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Browsers, reason);

		var records = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Browsers, records, limit, record => record.VisitedAt,
			matches: record => words.Matches(record.Title, record.Url, record.Folder),
			describe: (record, index) => new BackupSearchHit<SafariBookmark>(
				BackupSearchSection.Browsers,
				words.Mark(string.IsNullOrWhiteSpace(record.Title) ? record.Url : record.Title),
				Join(record.Browser, BrowserKind(record.Kind), string.IsNullOrWhiteSpace(record.Folder) ? null : record.Folder),
				string.IsNullOrWhiteSpace(record.Title) ? SearchSnippet.None : words.Mark(record.Url),
				record.VisitedAt,
				record,
				index));
	}

	private static string BrowserKind(SafariRecordKind kind) => kind switch
	{
		SafariRecordKind.Bookmark => "Bookmark",
		SafariRecordKind.ReadingList => "Reading List",
		SafariRecordKind.History => "History",
		SafariRecordKind.SyncedTypedVisit => "Typed on another device",
		SafariRecordKind.SyncedTab => "Tab on another device",
		SafariRecordKind.SharedTab => "Shared tab",
		SafariRecordKind.OmniboxSelection => "Chosen from the address bar",
		SafariRecordKind.TopSite => "Top site",
		SafariRecordKind.ObservedSite => "Site visited",
		_ => "Browser data",
	};

	// === Recovered ==========================================================

	private async Task<SectionSearchResult> SearchRecoveredAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IRecoveredItemsProvider>("recoverable deleted items", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Recovered, reason);

		var items = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
		var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Recovered, items, limit, item => item.When,
			matches: item => words.Matches([item.Text, item.Detail, item.Who, names?.ResolveName(item.Who), PhoneNumberDisplay.Format(item.Who)], [item.Who]),
			describe: (item, index) =>
			{
				// A blank handle leaves who empty, so the kind becomes the title.
				var who = !string.IsNullOrWhiteSpace(item.Who) ? names?.Resolve(item.Who) ?? PhoneNumberDisplay.Format(item.Who) : "";
				var kind = item.Kind switch
				{
					RecoveredKind.Message => "Deleted message",
					RecoveredKind.Call => "Deleted call",
					RecoveredKind.Contact => "Deleted contact",
					RecoveredKind.Note => "Deleted note",
					RecoveredKind.BrowserHistory => "Deleted browser history",
					_ => "Deleted item",
				};
				return new BackupSearchHit<RecoveredItem>(
					BackupSearchSection.Recovered,
					words.Mark(who.Length > 0 ? who : kind),
					Join(who.Length > 0 ? kind : "", item.Detail, item.IsComplete ? null : "Partly overwritten"),
					words.Mark(item.Text),
					item.When,
					item,
					index);
			});
	}

	// === Health =============================================================

	private async Task<SectionSearchResult> SearchHealthAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IHealthProvider>("Health records", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Health, reason);

		var records = await provider.GetRecordsAsync(cancellationToken).ConfigureAwait(false);
		return Collect(BackupSearchSection.Health, records, limit, HealthWhen,
			matches: record => words.Matches([record.Name, record.Value, record.Detail, record.Status, record.Flag,
				record.ResourceType, HealthRecord.KindName(record.Kind), .. record.Codes]),
			describe: (record, index) => new BackupSearchHit<HealthRecord>(
				BackupSearchSection.Health,
				words.Mark(record.Name),
				Join(HealthRecord.KindName(record.Kind), record.Value, record.Flag),
				words.Touches(record.Name) ? SearchSnippet.None : FirstMarked(words, record.Value, record.Detail),
				HealthWhen(record),
				record,
				index));
	}

	/// <summary>
	/// A Health record's own day, asked wherever the search has one: the instant it was entered when
	/// it was entered at an instant, otherwise the local noon of its own calendar day — a date is not
	/// an instant, and the search's one chronological axis orders instants.
	/// </summary>
	private static DateTimeOffset? HealthWhen(HealthRecord record) => record.Moment
		?? (record.Day is { } day ? new DateTimeOffset(day.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local)) : null);

	// === Other data contributed by decoders =================================

	/// <summary>
	/// Every kind of data a decoder added gets a turn too: its own title, then every row of its
	/// table, with progress reported after each kind while others remain.
	/// </summary>
	private async Task<SectionSearchResult> SearchMoreDataAsync(
		SearchWords words,
		int limit,
		IProgress<SectionSearchResult>? partial,
		CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IDataSetsProvider>("other kinds of data", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.MoreData, reason);

		var shown = new List<BackupSearchHit>();
		var found = 0;

		var lastReported = 0;
		var dataSets = provider.DataSets;

		foreach (var dataSet in dataSets)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Progress counts the kinds of data searched so far.
			lastReported++;

			var presence = await dataSet.ProbeAsync(cancellationToken).ConfigureAwait(false);
			// A locked or damaged kind is passed over quietly; it does not make the whole section
			// unavailable.
			if (presence.Availability is not (CategoryAvailability.Available or CategoryAvailability.Empty))
				continue;

			var info = dataSet.Info;
			if (words.Matches(info.Title))
			{
				found++;
				if (shown.Count < limit)
					shown.Add(new BackupSearchHit<DataSetMatch>(
						BackupSearchSection.MoreData,
						words.Mark(info.Title), "Kind of data", words.Mark(info.Description), null,
						new DataSetMatch(dataSet, -1)));
			}

			DataSetTable table;
			try
			{
				table = await provider.GetAsync(dataSet, cancellationToken).ConfigureAwait(false);
			}
			catch (BackupException)
			{
				// A table that fails to load is skipped, and the remaining kinds are still
				// searched.
				continue;
			}

			// The shown list is shared across every kind, so the limit caps the section as a
			// whole, while found counts each match.
			found += SearchTable(words, dataSet, table, limit, shown);

			// Progress is reported only while kinds remain; after the last one, the final result
			// below stands in for it. A skipped kind reports nothing.
			if (lastReported < dataSets.Count)
				partial?.Report(new SectionSearchResult(
					BackupSearchSection.MoreData,
					[.. shown],
					found,
					false, null, true,
					$"{lastReported:N0} of {dataSets.Count:N0} kinds of data searched"));
		}

		return new SectionSearchResult(BackupSearchSection.MoreData, [.. shown], found);
	}

	private static int SearchTable(SearchWords words, IDataSet dataSet, DataSetTable table, int limit, List<BackupSearchHit> hits)
	{
		// The table's own columns win; the kind's declared columns are used only when the table
		// carries none.
		var columns = table.Columns.Count > 0 ? table.Columns : dataSet.Columns;
		var found = 0;

		// One cells array is reused for every row. Every slot is rewritten per row, so no value
		// carries over from the row before.
		var cells = new string?[columns.Count];
		for (var r = 0; r < table.Rows.Count; r++)
		{
			var row = table.Rows[r];
			for (var c = 0; c < cells.Length; c++)
				cells[c] = c < row.Count && row[c] is { } value ? DataSetText.ForScreen(value, columns[c].Kind) : null;

			if (!words.Matches(cells))
				continue;

			found++;

			// Matches beyond the limit are still counted, just not described.
			if (hits.Count >= limit)
				continue;

			var title = FirstText(cells, columns);
			var detail = cells.FirstOrDefault(words.Touches);
			DateTimeOffset? date = null;
			// The first date column that holds a DateTimeOffset gives the row its time.
			for (var i = 0; i < cells.Length && date is null; i++)
				if (columns[i].Kind == DataSetValueKind.Date && i < row.Count && row[i] is DateTimeOffset moment)
					date = moment;

			// A row with no filled text column (title -1) is titled by its kind.
			var shown = title >= 0 && cells[title] is { } text ? text : dataSet.Info.Title;
			hits.Add(new BackupSearchHit<DataSetMatch>(
				BackupSearchSection.MoreData,
				words.Mark(shown),
				dataSet.Info.Title,
				detail is null || detail == shown ? SearchSnippet.None : words.Mark(detail),
				date,
				new DataSetMatch(dataSet, r),
				r));
		}

		return found;
	}

	/// <summary>The first text column a row has filled in, or -1 when it has none.</summary>
	private static int FirstText(string?[] cells, IReadOnlyList<DataSetColumn> columns)
	{
		for (var i = 0; i < cells.Length; i++)
			if (columns[i].Kind == DataSetValueKind.Text && !string.IsNullOrWhiteSpace(cells[i]))
				return i;
		return -1;
	}

	// === Photos =============================================================

	// The library's listing is kept once read, so a search per keystroke does not list every asset
	// again. It is read and set under its own lock, since searches run on background threads.
	private IReadOnlyList<PhotoAsset>? _photos;
	private readonly object _photosGate = new();

	private async Task<SectionSearchResult> SearchPhotosAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		var (provider, reason) = await ReadyAsync<IPhotosProvider>("photos", cancellationToken).ConfigureAwait(false);
		if (provider is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Photos, reason);

		IReadOnlyList<PhotoAsset>? assets;
		// The listing is read under the lock but fetched outside it, since an await cannot sit
		// inside a lock statement. Two searches racing may both fetch the list, and ??= keeps
		// whichever list was stored first.
		lock (_photosGate) assets = _photos;
		if (assets is null)
		{
			assets = await provider.ListAssetsAsync(PhotoScope.Library, cancellationToken).ConfigureAwait(false);
			lock (_photosGate)
				_photos ??= assets;
		}

		return Collect(BackupSearchSection.Photos, assets, limit, null,
			matches: asset => words.Matches(asset.FileName),
			describe: (asset, index) => new BackupSearchHit<PhotoAsset>(
				BackupSearchSection.Photos,
				words.Mark(asset.FileName),
				Join(asset.Kind == AssetKind.Video ? "Video" : "Photo",
					asset.Width > 0 && asset.Height > 0 ? $"{asset.Width} × {asset.Height}" : null,
					asset.Kind == AssetKind.Video && asset.DurationSeconds > 0 ? Duration(asset.DurationSeconds) : null),
				SearchSnippet.None,
				asset.Taken,
				asset,
				index));
	}

	// === Apps, by name and identifier ========================================

	private SectionSearchResult SearchApps(SearchWords words, int limit)
	{
		// Collect keeps list order when no date is given, so apps are sorted by label first. The
		// order follows the current culture and ignores case.
		var installed = _apps.Apps.OrderBy(app => app.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
		var hits = Collect(BackupSearchSection.Apps, new System.Collections.ObjectModel.ReadOnlyCollection<InstalledApp>(installed), limit,
			null,
			matches: app => words.Matches(app.Label, app.BundleId),
			describe: (app, index) => new BackupSearchHit<InstalledApp>(
				BackupSearchSection.Apps,
				words.Mark(app.Label),
				Join(app.BundleId, app.ShortVersion is { Length: > 0 } v ? $"Version {v}" : null),
				SearchSnippet.None,
				null,
				app,
				index));
		return hits;
	}

	// === Files ==============================================================

	private async Task<SectionSearchResult> SearchFilesAsync(SearchWords words, int limit, CancellationToken cancellationToken)
	{
		if (_catalog is null)
			return SectionSearchResult.Unavailable(BackupSearchSection.Files, "This backup's list of files can't be read.");

		// The catalog is asked for the longest word; with more than one word, every name it returns
		// must still carry them all. One word is asked one beyond the limit so an overflow shows.
		var word = words.Words.MaxBy(w => w.Length) ?? words.Text;
		var oneWord = words.Words.Count == 1;
		// With several words, the catalog matches only the longest one, and the rest are checked
		// here. A generous cap leaves room for that filter; a single word is taken as the catalog
		// returns it.
		var asked = oneWord ? limit + 1 : 5_000;
		var matches = await _catalog.SearchAsync(word, new(Limit: asked), cancellationToken).ConfigureAwait(false);
		var page = oneWord
			? matches.ToArray()
			: matches.Where(entry => words.Matches(entry.Name)).ToArray();

		return new SectionSearchResult(
			BackupSearchSection.Files,
			[.. page.Take(limit).Select(entry => new BackupSearchHit<BackupEntry>(
				BackupSearchSection.Files,
				words.Mark(entry.Name),
				entry.IsContainer ? Join("Folder", entry.Domain) : entry.Domain,
				SearchSnippet.Plain(FolderOf(entry)),
				entry.Modified,
				entry))],
			Math.Min(page.Length, limit),
			// More found than shown, or the catalog stopped at as many as it was asked for
			page.Length > limit || matches.Count >= asked);
	}

	private static string FolderOf(BackupEntry entry)
	{
		var index = entry.RelativePath.LastIndexOf('/');
		// A path with no '/' or only a leading one has no folder of its own, so the domain alone
		// stands for it. "Library/Prefs/x.plist" gives "Domain/Library/Prefs".
		return index <= 0 ? entry.Domain : $"{entry.Domain}/{entry.RelativePath[..index]}";
	}

	// === Plumbing ===========================================================

	/// <summary>Looks the names a backup keeps by number up, once per search.</summary>
	private async Task<HandleResolver?> NamesAsync(CancellationToken cancellationToken)
	{
		try
		{
			return await _names.GetAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (BackupException)
		{
			return null;
		}
	}

	/// <summary>
	/// Keeps what the word was cast through, in the order the kind is listed in — newest first for
	/// the things that have a time — and cuts the rest off at a screenful. Every source is read
	/// whole precisely so this order is the true one, not the truth of whichever rows came first.
	/// </summary>
	private static SectionSearchResult Collect<T>(
		BackupSearchSection section,
		IReadOnlyList<T> items,
		int limit,
		Func<T, DateTimeOffset?>? date,
		Func<T, bool> matches,
		Func<T, int, BackupSearchHit> describe)
	{
		var kept = new List<int>();
		for (var i = 0; i < items.Count; i++)
			if (matches(items[i]))
				kept.Add(i);

		// Items without a date sort as MinValue, so they fall to the end. OrderByDescending is
		// stable, so items with equal dates keep their source order.
		IEnumerable<int> ordered = date is null ? kept : kept.OrderByDescending(i => date(items[i]) ?? DateTimeOffset.MinValue);
		return new SectionSearchResult(
			section,
			[.. ordered.Take(limit).Select(i => describe(items[i], i))],
			kept.Count);
	}

	/// <summary>The first of the strings a word shows up in, in the order it is quoted in.</summary>
	private static string? FirstTouched(SearchWords words, IEnumerable<string?> texts) =>
		texts.FirstOrDefault(words.Touches);

	/// <summary>Marks the first of a row's texts that carries the word — the line that is secondary to a title.</summary>
	private static SearchSnippet FirstMarked(SearchWords words, params string?[] texts)
	{
		foreach (var text in texts)
			if (words.Touches(text))
				return words.Mark(text!);
		return SearchSnippet.None;
	}

	/// <summary>The parts of a subtitle that have one, in the order they are to read — empty and zero-length pieces left out.</summary>
	private static string Join(params ReadOnlySpan<string?> parts)
	{
		var kept = new List<string>(parts.Length);
		foreach (var part in parts)
			if (!string.IsNullOrWhiteSpace(part) && part != "—")
				kept.Add(part.Trim());
		return string.Join(" · ", kept);
	}

	/// <summary>Minutes and seconds for anything shorter than an hour, hours and all for the rest — a voicemail is the first, a meeting the second.</summary>
	private static string Duration(double seconds)
	{
		// Zero, negative and NaN durations give an empty string, which Join then drops.
		if (seconds <= 0 || double.IsNaN(seconds))
			return "";
		// Seconds are rounded first, so 59.6 reads "1:00" and 3725 reads "1:02:05".
		var span = TimeSpan.FromSeconds(Math.Round(seconds));
		return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : span.ToString(@"m\:ss", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A stored handle as a screen shows it: a phone number formatted for display, an email
	/// address or anything that is not a handle left as it is.
	/// </summary>
	internal static string FormatHandle(string value) =>
		HandleResolver.LooksLikeHandle(value) && !value.Contains('@') ? PhoneNumberDisplay.Format(value) : value;
}
