/*
 * Resolves the author side of a message row, recognises known transfer types, extracts the friend
 * id from chat keys, and converts an indexed conversation into a ConversationSummary. SideOf and
 * IsKnownTransfer share the same "1"/"0" rule, so the rows counted as undecided during indexing
 * are exactly the rows SideOf settles by clue.
 */
using System.Collections.Generic;
using System.Globalization;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class HelloTalkMessengerAdapter
{
	/// Resolves which side of a row is the message's author. A known TRANSFERTYPE wins as-is;
	/// otherwise a clue decides only when the store trusts that kind of clue.
	private static (bool Mine, string? Partner, string Direction) SideOf(HelloTalkStore store, ConversationEntry conversation, MessageRow row)
	{
		string? partner = IsId(row.From) ? row.From!.Trim() : null;
		switch (row.TransferType?.Trim())
		{
			case "1":
				return (true, store.Account, "outgoing");
			case "0":
				return (false, partner ?? conversation.Friend, "incoming");
		}

		Clue clue = ClueOf(store, conversation.Friend, row);
		// A trusted owner clue gives "outgoing" and a trusted other clue gives "incoming". An
		// untrusted clue keeps only the FROMID partner and is marked "unknown-owner".
		return store.Trusts(clue)
			? (clue is Clue.FromOwner or Clue.NicknameOwner ? true : false)
				? (true, partner ?? store.Account, "outgoing")
				: (false, partner ?? conversation.Friend, "incoming")
			: (false, partner, "unknown-owner");
	}

	private static bool IsKnownTransfer(string? transfer)
	{
		string? value = transfer?.Trim();
		return value is "1" or "0";
	}

	private static string? FriendOf(string chatKey)
	{
		// For example, "user:42" gives "42", while "user:" and "room:7" give null.
		return
			!chatKey.StartsWith("user:", StringComparison.Ordinal) || chatKey.Length <= "user:".Length
				? null
				: chatKey["user:".Length..];
	}

	private ConversationSummary ToSummary(ConversationEntry item)
	{
		var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["messageCount"] = item.MessageCount.ToString(CultureInfo.InvariantCulture),
			["sourcePath"] = _stores[item.StoreIndex].RelativePath
		};
		// Without a listing row the unread count was never stored.
		if (item.Listed is null)
		{
			metadata["unreadState"] = "not-retained";
		}

		// Unread is 0 when there is no listing row, and the kind follows the room flag.
		return new(
			item.Id,
			"inbox",
			item.Title,
			item.Participants,
			null,
			item.LatestTime,
			item.LatestPreview,
			item.Listed?.Unread ?? 0,
			false,
			false,
			false,
			null,
			MessengerCompleteness.CompleteLocalStore,
			metadata,
			item.IsRoom ? MessengerConversationKind.Group : MessengerConversationKind.Direct);
	}
}
