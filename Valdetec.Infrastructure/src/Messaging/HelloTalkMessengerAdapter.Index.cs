/*
 * Builds the in-memory conversation index from every opened HelloTalk store. For each store it
 * loads display names, file metadata and listing rows when those tables were resolved. It then
 * scans all message rows ordered by k and rid, counting messages, tracking the latest time and
 * preview, and recording author clues. Chats from listings and chats seen in messages are merged
 * into ConversationEntry records, stored in _byId and _conversations, and sorted newest first.
 * ClueOf is also used by SideOf, so its rules decide how authorship is resolved later.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class HelloTalkMessengerAdapter
{
	/// <summary>
	/// Appends to _conversations and _byId without clearing them, so entries whose id already
	/// exists are skipped by TryAdd rather than replaced.
	/// </summary>
	private async Task BuildIndexAsync(CancellationToken cancellationToken)
	{
		for (int storeIndex = 0; storeIndex < _stores.Count; storeIndex++)
		{
			HelloTalkStore store = _stores[storeIndex];
			HelloTalkColumns c = store.Columns;
			SqliteConnection connection = store.Database.Connection;
			// This pass only runs when both the users table and its id column were resolved;
			// otherwise Names and AllNames stay empty for this store.
			if (c.UsersTable is not null && c.UserId is not null)
			{
				using SqliteCommand command = connection.CreateCommand();
				command.CommandText = $"""
					SELECT {MessengerReaderSupport.Quote(c.UserId)}, {Column(null, c.UserNoteName)}, {Column(null, c.UserNickname)}, {Column(null, c.UserName)}
					FROM {MessengerReaderSupport.Quote(c.UsersTable)};
					""";
				await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					string? id = MessengerReaderSupport.GetText(reader, 0)?.Trim();
					if (id is null || id.Length == 0)
					{
						continue;
					}

					// note name, then nickname, then username, in that precedence order
					string? name = FirstText(MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3));
					if (name is not null)
					{
						// Names holds one display name per id, and a later row with the same id
						// overwrites it.
						store.Names[id] = name;
					}

					// AllNames gathers every trimmed, non-blank name variant of an id for ClueOf
					// to match nicknames against. Comparison is ordinal, so "ana" and "Ana" count
					// as different names.
					if (!store.AllNames.TryGetValue(id, out HashSet<string>? names))
					{
						store.AllNames[id] = names = new HashSet<string>(StringComparer.Ordinal);
					}

					foreach (string? candidate in new[] { MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3) })
					{
						string? cleaned = candidate?.Trim();
						if (cleaned is not null && cleaned.Length > 0)
						{
							names.Add(cleaned);
						}
					}
				}
			}

			// Files is keyed by the raw, untrimmed file name, and for duplicate names the last row
			// read wins.
			if (c.FilesTable is not null && c.FilesName is not null)
			{
				using SqliteCommand command = connection.CreateCommand();
				command.CommandText = $"""
					SELECT {MessengerReaderSupport.Quote(c.FilesName)}, {Column(null, c.FilesSize)}, {Column(null, c.FilesDuration)},
					       {Column(null, c.FilesUrl)}, {Column(null, c.FilesLocalPath)}
					FROM {MessengerReaderSupport.Quote(c.FilesTable)};
					""";
				await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					string? name = MessengerReaderSupport.GetText(reader, 0);
					if (name is null || name.Length == 0)
					{
						continue;
					}

					long size = MessengerReaderSupport.GetInt64(reader, 1);
					store.Files[name] = new FileRow(
						size <= 0 ? null : size, // 0 / -1 mean unknown, not an empty file
						Number(reader, 2),
						MessengerReaderSupport.GetText(reader, 3),
						MessengerReaderSupport.GetText(reader, 4));
				}
			}

			// listed is keyed by the same chat key that KeySql builds, using the room column as
			// well when the listing table has one.
			var listed = new Dictionary<string, ListedChat>(StringComparer.Ordinal);
			if (c.LastTable is not null && c.LastUser is not null)
			{
				using SqliteCommand command = connection.CreateCommand();
				command.CommandText = $"""
					SELECT {KeySql(c.LastRoom is not null ? MessengerReaderSupport.Quote(c.LastRoom) : null, MessengerReaderSupport.Quote(c.LastUser))},
					       {Column(null, c.LastUnread)}, {Column(null, c.LastTs)}, {Column(null, c.LastTime)}
					FROM {MessengerReaderSupport.Quote(c.LastTable)};
					""";
				await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					string? chat = MessengerReaderSupport.GetText(reader, 0);
					if (chat is null || chat.Length == 0)
					{
						continue;
					}

					// A negative stored unread count is clamped to 0, and database nulls are
					// turned into null before TimeOf sees them.
					listed[chat] = new ListedChat(
						Math.Max(0, MessengerReaderSupport.GetInt64(reader, 1)),
						TimeOf(reader.IsDBNull(2) ? null : reader.GetValue(2), reader.IsDBNull(3) ? null : reader.GetValue(3)));
				}
			}

			var stats = new Dictionary<string, ChatStats>(StringComparer.Ordinal);
			// Counts, per clue kind, the rows whose TRANSFERTYPE is neither "1" nor "0", which are
			// the rows SideOf must settle by clue.
			var undecidedClues = new Dictionary<Clue, long>();
			using (SqliteCommand command = connection.CreateCommand())
			{
				// Latest and Preview keep the value from the last row in this order that has a
				// non-null one. For example, rows with times t1 then null leave Latest at t1.
				command.CommandText = "SELECT * FROM (" + RowsSql(c) + ") ORDER BY k, rid;";
				await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					MessageRow row = ReadRow(reader);
					if (!stats.TryGetValue(row.Chat, out ChatStats? chat))
					{
						stats[row.Chat] = chat = new ChatStats();
					}

					chat.Count++;
					chat.Latest = TimeOf(row.Ts, row.Time) ?? chat.Latest;
					chat.Preview = Describe(row, store).Preview ?? chat.Preview;

					Clue clue = ClueOf(store, FriendOf(row.Chat), row);
					switch (clue)
					{
						case Clue.FromOwner:
							store.FromOwnerSeen = true;
							break;
						// Senders collects trimmed FROMID values only for rows classified as from
						// another user. MessageNames keeps the first nickname seen for each
						// sender.
						case Clue.FromOther:
							string? sender = row.From?.Trim();
							if (sender is not null)
							{
								chat.Senders.Add(sender);
								if (!string.IsNullOrWhiteSpace(row.Nickname))
								{
									store.MessageNames.TryAdd(sender, row.Nickname.Trim());
								}
							}

							break;
						case Clue.NicknameOwner:
							store.NicknameOwnerSeen = true;
							break;
						case Clue.NicknameOther:
							store.NicknameOtherSeen = true;
							break;
					}

					if (!IsKnownTransfer(row.TransferType))
					{
						undecidedClues[clue] = undecidedClues.GetValueOrDefault(clue) + 1;
					}
				}
			}

			// For example, with 3 None rows and 2 FromOther rows undecided, and a store that
			// trusts FromOther only, UndecidedCount is 3.
			store.UndecidedCount = undecidedClues.Where(pair => !store.Trusts(pair.Key)).Sum(pair => pair.Value);
			// The union includes chats that have only a listing row (Count 0, no preview) and
			// chats that have messages but no listing row (meta null).
			foreach (string chat in listed.Keys.Union(stats.Keys, StringComparer.Ordinal))
			{
				listed.TryGetValue(chat, out ListedChat? meta);
				ChatStats stats_ = stats.GetValueOrDefault(chat) ?? new ChatStats();
				bool isRoom = chat.StartsWith("room:", StringComparison.Ordinal);
				string? friend = FriendOf(chat);
				// Rooms take their collected senders as participants, "user:" chats take the
				// friend id, and any other key gets no participants.
				HashSet<string> participants = isRoom ? stats_.Senders : friend is null ? new HashSet<string>() : [friend];
				// The owner is removed and ids are mapped to display names. Duplicates are merged
				// by name, so two ids with the same name appear once.
				string[] others = participants.Where(id => !store.IsOwner(id)).Select(store.NameOf).Distinct(StringComparer.Ordinal).ToArray();
				string title = isRoom
					? (others.Length == 0 ? "Group chat" : string.Join(", ", others))
					: (friend is null ? "HelloTalk chat" : store.NameOf(friend));
				// A time taken from messages is preferred over the listing table's time.
				DateTimeOffset? latest = stats_.Latest ?? meta?.Time;
				// Prefixing the store index keeps the same chat key in two stores distinct, for
				// example "0:user:42" and "1:user:42".
				ConversationEntry entry = new(
					storeIndex + ":" + chat,
					storeIndex,
					chat,
					friend,
					title,
					others,
					latest,
					MessengerReaderSupport.TimeSortKey(latest),
					stats_.Preview,
					stats_.Count,
					isRoom,
					meta);
				if (_byId.TryAdd(entry.Id, entry))
				{
					_conversations.Add(entry);
				}
			}
		}

		// Sorts by SortKey in descending ordinal order, with ties broken by descending Id. For
		// example, "1:room:9" comes before "0:room:9" when their keys are equal.
		_conversations.Sort(static (left, right) =>
		{
			int byTime = string.CompareOrdinal(right.SortKey, left.SortKey);
			return byTime != 0 ? byTime : string.CompareOrdinal(right.Id, left.Id);
		});
	}

	/// Classifies one row's author: the from-id decides when it is present; otherwise the
	/// nickname counts only when it names exactly one of the account and the friend.
	private static Clue ClueOf(HelloTalkStore store, string? friend, MessageRow row)
	{
		if (IsId(row.From))
		{
			return store.IsOwner(row.From!) ? Clue.FromOwner : Clue.FromOther;
		}

		string? nickname = row.Nickname?.Trim();
		if (nickname is null || nickname.Length == 0)
		{
			return Clue.None;
		}

		// A nickname found in both name sets, or in neither, yields None. In rooms the friend is
		// null, so only a match on the owner's names gives a nickname clue.
		bool forOwner = store.AllNames.TryGetValue(store.Account, out HashSet<string>? ownerNames) && ownerNames.Contains(nickname);
		bool forFriend = friend is not null && store.AllNames.TryGetValue(friend, out HashSet<string>? friendNames) && friendNames.Contains(nickname);
		return forOwner == forFriend ? Clue.None : forOwner ? Clue.NicknameOwner : Clue.NicknameOther;
	}
}
