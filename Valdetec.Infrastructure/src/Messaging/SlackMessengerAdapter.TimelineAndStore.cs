/*
 * Turns rows read from a local Slack SQLite store into timeline events, reaction events,
 * conversation summaries and workspace nodes. ToTimeline renders the message text, adds http/https
 * links from link previews, builds attachments from file ids stored as JSON, resolves thread
 * parents through a timestamp-to-id map, and picks the event kind from the subtype and the
 * content. Reactions expands one message row into one event per reacting user, reusing the message
 * event's id and timestamp. SlackSchema maps logical column names to the quoted columns a store
 * actually has. SlackStore holds per-store name and file lookups, the owner set and a gate that
 * serializes database use and disposal.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
	/// <summary>
	/// idByTimestamp maps raw thread timestamps to event ids of messages already converted, so a
	/// reply whose parent is absent from it gets a null parent id. The same fields dictionary is
	/// handed to both MessageContent and TimelineEvent.
	/// </summary>
	private static TimelineEvent ToTimeline(
		ConversationEntry conversation,
		SlackStore store,
		MessageRow row,
		IReadOnlyList<LinkPreview> previews,
		Dictionary<string, string> idByTimestamp)
	{
		var author = row.User;
		// A null author is never outgoing; otherwise outgoing means the user id is in
		// store.Owners.
		var outgoing = author is not null && store.IsOwner(author);
		var fields = new Dictionary<string, string>(
			StringComparer.Ordinal)
		{
			["direction"] = outgoing ? "outgoing" : "incoming",
			["subtype"] = row.Subtype.ToString(
				CultureInfo.InvariantCulture)
		};
		var rendered = Render(row.Text, store.NameOf);
		var links = new List<string>(rendered.Links);
		// Each preview can add up to two URLs, and only absolute http or https ones are kept.
		// Duplicates against the rendered links are removed by the Distinct call when the content
		// is built.
		foreach (var preview in previews)
		{
			foreach (var candidate in new[]
				{ preview.TitleUrl, preview.FromUrl })
			{
				if (candidate is not null
					&& Uri.TryCreate(
						candidate,
						UriKind.Absolute,
						out var parsed)
					&& parsed.Scheme is "http" or "https")
				{
					links.Add(candidate);
				}
			}
		}

		// Only the first preview with a non-blank title supplies linkTitle, and linkService is
		// taken from that same preview or not at all.
		var title = previews.FirstOrDefault(
			preview => !string.IsNullOrWhiteSpace(preview.Title));
		if (title is not null)
		{
			fields["linkTitle"] = title.Title!.Trim();
			if (!string.IsNullOrWhiteSpace(title.Service))
				fields["linkService"] = title.Service.Trim();
		}

		var attachments = new List<MessageAttachmentContent>();
		foreach (var fileId in FileIds(row.FileIds))
		{
			// For example, store index 2 and file id F123 give "slack:2:F123". An id missing from
			// store.Files still yields an attachment, named "file" with a null MIME type and
			// labelled "File".
			var logicalId =
				$"slack:{conversation.StoreIndex.ToString(CultureInfo.InvariantCulture)}:{fileId}";
			store.Files.TryGetValue(fileId, out var file);
			var mime = file?.MimeType;
			// Deletion wins over the MIME type. The prefix checks are ordinal, so a type such as
			// "Image/png" falls through to "File".
			var label = file?.IsDeleted == true
				? "Deleted file"
				: mime?.StartsWith(
					"image/",
					StringComparison.Ordinal) == true
					? "Photo"
					: mime?.StartsWith(
						"video/",
						StringComparison.Ordinal) == true
						? "Video"
						: mime?.StartsWith(
							"audio/",
							StringComparison.Ordinal) == true
							? "Audio"
							: "File";
			var metadata = new Dictionary<string, string>(
				StringComparer.Ordinal)
			{
				["availability"] = "remote-only",
				["mediaLabel"] = label
			};
			attachments.Add(new MessageAttachmentContent(
				logicalId,
				file?.FileName ?? "file",
				mime,
				file?.ByteLength,
				null,
				metadata));
		}

		// The event-level mediaLabel reflects only the first attachment.
		if (attachments.Count > 0)
			fields["mediaLabel"] = attachments[0].AppFields["mediaLabel"];

		// A thread root carries a ThreadTimestamp equal to its own RawTimestamp, so it is not a
		// reply, but it still gets the threadTs field below.
		var isReply = row.ThreadTimestamp is not null
			&& row.RawTimestamp is not null
			&& !string.Equals(
				row.ThreadTimestamp,
				row.RawTimestamp,
				StringComparison.Ordinal);
		var repliesToEventId = isReply
			&& idByTimestamp.TryGetValue(
				row.ThreadTimestamp!,
				out var parent)
			? parent
			: null;
		if (row.ThreadTimestamp is not null)
			fields["threadTs"] = row.ThreadTimestamp;
		if (row.ReplyCount > 0)
			fields["replyCount"] = row.ReplyCount.ToString(
				CultureInfo.InvariantCulture);
		var text = rendered.Text?.Trim();
		// For subtypes other than the three named here, replies come first, then text, then
		// attachments. A row with neither text nor attachments becomes a SystemNotice.
		var kind = row.Subtype switch
		{
			SubtypeJoin => TimelineEventKind.Membership,
			SubtypeRename => TimelineEventKind.SystemNotice,
			SubtypeThreadBroadcast => TimelineEventKind.Reply,
			_ => isReply ? TimelineEventKind.Reply
				: !string.IsNullOrEmpty(text)
					? TimelineEventKind.Message
					: attachments.Count > 0
						? TimelineEventKind.Attachment
						: TimelineEventKind.SystemNotice
		};
		// Any subtype other than the three named ones and -1 overrides the switch result with
		// SystemNotice and is flagged as unrecognized content.
		if (row.Subtype == SubtypeThreadBroadcast)
			fields["alsoSentToChannel"] = "true";
		else if (row.Subtype != SubtypeJoin
			&& row.Subtype != SubtypeRename
			&& row.Subtype != SubtypeThreadBroadcast
			&& row.Subtype != -1)
		{
			kind = TimelineEventKind.SystemNotice;
			fields["contentState"] = "unrecognized";
		}

		// A placeholder text is filled in and the kind is left unchanged. contentState keeps
		// "unrecognized" if it was set above and becomes "empty" otherwise.
		if (string.IsNullOrEmpty(text) && attachments.Count == 0)
		{
			text = row.DeletedTimestamp is not null
				? "This message was deleted."
				: "Message with no text";
			fields["contentState"] =
				fields.GetValueOrDefault("contentState")
					?? "empty";
		}

		// Owners show as "You", and the Slackbot id shows as "Slackbot". Other ids go through
		// NameOf, which falls back to the raw id. A null author leaves the actor null.
		var actor = outgoing
			? "You"
			: author is null
				? null
				: string.Equals(
					author,
					SlackbotId,
					StringComparison.Ordinal)
					? "Slackbot"
					: store.NameOf(author);
		var eventId = EventId(row);
		return new TimelineEvent(
			eventId,
			conversation.Id,
			kind,
			row.Time,
			author,
			actor,
			outgoing,
			new MessageContent(
				string.IsNullOrEmpty(text) ? null : text,
				rendered.Mentions,
				[.. links.Distinct(
					StringComparer.Ordinal)],
				[],
				attachments,
				repliesToEventId,
				fields),
			repliesToEventId,
			row.EditedTimestamp is not null,
			row.DeletedTimestamp is not null,
			null,
			fields);
	}

	/// <summary>
	/// Reaction ids join the message id, the name and the user. For example, message "1700.1" with
	/// "tada" from U1 gives "1700.1:reaction:tada:U1". Each reaction shares the message's timestamp
	/// and points back to it as its parent.
	/// </summary>
	private static List<TimelineEvent> Reactions(
		ConversationEntry conversation,
		SlackStore store,
		MessageRow row,
		TimelineEvent message)
	{
		var result = new List<TimelineEvent>();
		foreach (var (name, user) in ReactionUsers(row.Reactions))
		{
			var outgoing = store.IsOwner(user);
			var fields = new Dictionary<string, string>(
				StringComparer.Ordinal)
			{
				["reaction"] = name
			};
			result.Add(new TimelineEvent(
				message.Id + ":reaction:" + name + ":" + user,
				conversation.Id,
				TimelineEventKind.Reaction,
				message.Timestamp,
				user,
				outgoing ? "You" : store.NameOf(user),
				outgoing,
				new MessageContent(
					ReactionGlyph(name),
					[],
					[],
					[ReactionGlyph(name)],
					[],
					message.Id,
					fields),
				message.Id,
				false,
				false,
				null,
				fields));
		}
		return result;
	}

	/// <summary>
	/// The JSON is expected to be an array of objects, each with a "name" string and a "users"
	/// array. Blank input, malformed JSON or a non-array root gives an empty list. Items without a
	/// name or a users array are skipped, as are user entries that are not strings or are empty.
	/// </summary>
	private static List<(string Name, string User)> ReactionUsers(
		string? json)
	{
		var result = new List<(string Name, string User)>();
		if (string.IsNullOrWhiteSpace(json))
			return result;
		try
		{
			using var document = JsonDocument.Parse(json);
			if (document.RootElement.ValueKind
				!= JsonValueKind.Array)
			{
				return [];
			}
			foreach (var item in document.RootElement
				.EnumerateArray())
			{
				var name = MessengerReaderSupport.JsonString(
					item,
					"name");
				if (name is not { Length: > 0 }
					|| !item.TryGetProperty(
						"users",
						out var users)
					|| users.ValueKind != JsonValueKind.Array)
				{
					continue;
				}
				foreach (var user in users.EnumerateArray())
				{
					if (user.ValueKind != JsonValueKind.String)
						continue;
					var value = user.GetString();
					if (value is { Length: > 0 })
						result.Add((name, value));
				}
			}
		}
		catch (JsonException)
		{
			return [];
		}
		return result;
	}

	/// <summary>
	/// A non-blank Tsid is used as is; otherwise the row key is used, so key 42 gives "pk42".
	/// </summary>
	private static string EventId(MessageRow row)
		=> !string.IsNullOrWhiteSpace(row.Tsid)
			? row.Tsid!
			: "pk" + row.Key.ToString(
				CultureInfo.InvariantCulture);

	/// <summary>
	/// Only non-empty string entries are returned, so ["F1", 3, ""] yields ["F1"]. Blank input,
	/// malformed JSON or a non-array root gives an empty array.
	/// </summary>
	private static string[] FileIds(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return [];
		try
		{
			using var document = JsonDocument.Parse(json);
			return document.RootElement.ValueKind
				== JsonValueKind.Array
				? document.RootElement.EnumerateArray()
					.Where(item => item.ValueKind == JsonValueKind.String)
					.Select(item => item.GetString())
					.Where(item => item?.Length > 0)
					.Select(item => item!)
					.ToArray()
				: [];
		}
		catch (JsonException)
		{
			return [];
		}
	}

	private static DateTimeOffset? TimeOf(object value)
		=> MessengerReaderSupport.FromSqliteValue(value);

	/// <summary>
	/// An empty workspace name falls back to "Workspace". The child count counts conversations
	/// whose StoreIndex equals this index.
	/// </summary>
	private MessengerNode BuildWorkspaceNode(SlackStore store, int index)
		=> new(
			NodeId(index),
			null,
			MessengerNodeKind.Server,
			store.WorkspaceName.Length > 0 ? store.WorkspaceName : "Workspace",
			null,
			null,
			_conversations.Count(
				item => item.StoreIndex == index),
			false,
			false,
			false,
			MessengerReaderSupport.EmptyFields);

	internal sealed record RenderedText(
		string Text,
		IReadOnlyList<MessageMention> Mentions,
		IReadOnlyList<string> Links);

	/// <summary>
	/// A null Row means the conversation row was not retained. In that case the summary is marked
	/// "not-retained", and badge, starred and archived default to 0 and false.
	/// </summary>
	private ConversationSummary ToSummary(ConversationEntry item)
	{
		var row = item.Row;
		var fields = new Dictionary<string, string>(
			StringComparer.Ordinal)
		{
			["messageCount"] = item.MessageCount.ToString(
				CultureInfo.InvariantCulture),
			["conversationId"] = item.RawId,
			["sourcePath"] = _stores[item.StoreIndex]
				.RelativePath
		};
		var workspace = _stores[item.StoreIndex].WorkspaceName;
		if (workspace is { Length: > 0 })
			fields["workspace"] = workspace;
		if (!string.IsNullOrWhiteSpace(row?.Purpose))
			fields["purpose"] = row.Purpose.Trim();
		if (!string.IsNullOrWhiteSpace(row?.Topic))
			fields["topic"] = row.Topic.Trim();
		if (row?.IsPrivate == true)
			fields["private"] = "true";
		if (row is null)
			fields["conversationMetadata"] = "not-retained";
		return new ConversationSummary(
			item.Id,
			NodeId(item.StoreIndex),
			item.Title,
			item.Participants,
			null,
			item.LatestTime,
			item.LatestPreview,
			row?.Badge ?? 0,
			row?.IsStarred ?? false,
			false,
			row?.IsArchived ?? false,
			null,
			MessengerCompleteness.CompleteLocalStore,
			fields,
			item.Kind);
	}

	/// <summary>
	/// Each dictionary maps a logical column name to the column name present in that table. Every
	/// accessor returns the quoted column, optionally alias-prefixed, or null when the column is
	/// absent, so callers can leave it out of a query.
	/// </summary>
	private sealed class SlackSchema(
		IReadOnlyDictionary<string, string> messages,
		IReadOnlyDictionary<string, string> conversations,
		IReadOnlyDictionary<string, string> users,
		IReadOnlyDictionary<string, string> files,
		IReadOnlyDictionary<string, string> links,
		IReadOnlyDictionary<string, string> workspaces,
		IReadOnlySet<string> tables)
	{
		public IReadOnlySet<string> Tables { get; } = tables;
		/// <summary>
		/// For rows where ZTIMESTAMPNUMBER is null, the expression falls back to ZTIMESTAMP times
		/// 1,000,000, so "1700000000.5" becomes 1700000000500000.
		/// </summary>
		public string TimeExpression
			=> messages.ContainsKey("ZTIMESTAMPNUMBER")
				? "COALESCE(ZTIMESTAMPNUMBER, CAST(ZTIMESTAMP AS REAL) * 1000000)"
				: "CAST(ZTIMESTAMP AS REAL) * 1000000";
		public string? Message(string column)
			=> Column(messages, column, null);
		public string? Conversation(string column)
			=> Column(conversations, column, null);
		public string? User(string column)
			=> Column(users, column, null);
		public string? File(string column)
			=> Column(files, column, null);
		public string? Link(string column, string? alias = null)
			=> Column(links, column, alias);
		public string? Workspace(string column)
			=> Column(workspaces, column, null);
		/// <summary>
		/// With alias "l", a found column comes back as "l." followed by the quoted name; without
		/// an alias, only the quoted name is returned.
		/// </summary>
		private static string? Column(
			IReadOnlyDictionary<string, string> columns,
			string name,
			string? alias)
			=> columns.TryGetValue(name, out var value)
				? (alias is null ? string.Empty : alias + ".")
					+ MessengerReaderSupport.Quote(value)
				: null;
	}

	private sealed partial class SlackStore(
		MessengerSqliteDatabase database,
		SlackSchema schema,
		string relativePath,
		string teamId,
		string userId) : IAsyncDisposable
	{
		public MessengerSqliteDatabase Database { get; } = database;
		public SlackSchema Schema { get; } = schema;
		public string RelativePath { get; } = relativePath;
		public string TeamId { get; } = teamId;
		public string WorkspaceName { get; set; } = string.Empty;
		public Dictionary<string, string> Names { get; }
			= new(StringComparer.Ordinal);
		public Dictionary<string, SlackFile> Files { get; }
			= new(StringComparer.Ordinal);
		public HashSet<string> Owners { get; }
			= new(new[] { userId }, StringComparer.Ordinal);
		/// <summary>
		/// A single-slot gate, so only one caller holds the store at a time.
		/// </summary>
		public SemaphoreSlim Gate { get; } = new(1, 1);
		public bool IsOwner(string user) => Owners.Contains(user);
		/// <summary>
		/// Lookup order is the Names map, then the Slackbot id, then the raw user id itself.
		/// </summary>
		public string NameOf(string user)
			=> Names.TryGetValue(user, out var value)
				? value
				: string.Equals(user, SlackbotId,
					StringComparison.Ordinal)
				? "Slackbot"
				: user;
		/// <summary>
		/// Disposal first takes the gate, so the database is not closed while another holder is
		/// using it. The gate is then released and disposed, after which it cannot be awaited
		/// again.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			await Gate.WaitAsync().ConfigureAwait(false);
			try
			{
				await Database.DisposeAsync().ConfigureAwait(false);
			}
			finally
			{
				Gate.Release();
				Gate.Dispose();
			}
		}
	}

	private sealed record SlackFile(
		string FileName,
		string? MimeType,
		long? ByteLength,
		bool IsDeleted);

	private sealed record LinkPreview(
		string? Title,
		string? TitleUrl,
		string? FromUrl,
		string? Service);

	/// <summary>
	/// Reaction short names map to glyphs with ordinal keys, so names must match exactly, including
	/// case.
	/// </summary>
	private static readonly Dictionary<string, string> Emoji
		= new(StringComparer.Ordinal)
		{
			["+1"] = "👍",
			["thumbsup"] = "👍",
			["-1"] = "👎",
			["thumbsdown"] = "👎",
			["heart"] = "❤\uFE0F",
			["joy"] = "😂",
			["smile"] = "😄",
			["smiley"] = "😃",
			["grinning"] = "😀",
			["laughing"] = "😆",
			["sweat_smile"] = "😅",
			["rolling_on_the_floor_laughing"] = "🤣",
			["slightly_smiling_face"] = "🙂",
			["wink"] = "😉",
			["blush"] = "😊",
			["heart_eyes"] = "😍",
			["thinking_face"] = "🤔",
			["sob"] = "😭",
			["cry"] = "😢",
			["scream"] = "😱",
			["tada"] = "🎉",
			["fire"] = "🔥",
			["eyes"] = "👀",
			["pray"] = "🙏",
			["clap"] = "👏",
			["raised_hands"] = "🙌",
			["ok_hand"] = "👌",
			["wave"] = "👋",
			["muscle"] = "💪",
			["100"] = "💯",
			["rocket"] = "🚀",
			["star"] = "⭐",
			["white_check_mark"] = "✅",
			["heavy_check_mark"] = "✔\uFE0F",
			["x"] = "❌",
			["warning"] = "⚠\uFE0F",
			["bulb"] = "💡",
			["point_up"] = "☝\uFE0F",
			["point_right"] = "👉",
			["sparkles"] = "✨"
		};
	private static readonly string[] RequiredMessageColumns =
		{
			"ZCONVERSATIONID",
			"ZTIMESTAMP",
			"ZTEXT",
			"ZUSERID"
		};
	private static readonly string[] UninterpretedContentTables =
		{
			"ZCOREDATAACTIVITY",
			"ZCOREDATADRAFT",
			"ZCOREDATATHREADITEM",
			"ZCOREDATASENTMESSAGE",
			"ZCOREDATAFILECOMMENT",
			"ZCOREDATASAVEDITEM",
			"ZCOREDATALISTRECORD",
			"ZCOREDATAPIN",
			"ZCOREDATASTAR"
		};
}
