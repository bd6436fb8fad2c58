/*
 * Works out, for one database, which HelloTalk tables and columns exist. ResolveColumnsAsync
 * requires an HTMESSAGES table that has the required columns and either TS or TIME. On failure it
 * returns a readable reason instead of columns. Optional user, listing and file tables are only
 * used when they have their key column. The resulting HelloTalkColumns drives the SQL in
 * BuildIndexAsync, where a null table skips that pass.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// Read-only adapter for HelloTalk's SQLite message store.
internal sealed partial class HelloTalkMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
	private static async Task<(HelloTalkColumns? Columns, string? Reason, long OtherTables)> ResolveColumnsAsync(
		SqliteConnection connection,
		CancellationToken cancellationToken)
	{
		IReadOnlyList<string> tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
		// Table names are matched case-insensitively, but the name as stored is kept so it can be
		// quoted later.
		string? messages = tables.FirstOrDefault(name => name.Equals("HTMESSAGES", StringComparison.OrdinalIgnoreCase));
		if (messages is null)
		{
			return (null, "it has no HTMESSAGES table.", 0);
		}

		IReadOnlyDictionary<string, string> message = await MessengerReaderSupport.TableColumnsAsync(
			connection,
			messages,
			cancellationToken).ConfigureAwait(false);
		// Each missing column is reported as table.column, for example "HTMESSAGES.CONTENT".
		string[] missing = RequiredMessageColumns.Where(column => !message.ContainsKey(column)).Select(column => messages + "." + column).ToArray();
		if (missing.Length > 0)
		{
			return (null, "it is missing required columns: " + string.Join(", ", missing) + ".", 0);
		}

		if (!message.ContainsKey("TS") && !message.ContainsKey("TIME"))
		{
			return (null, "it has neither " + messages + ".TS nor " + messages + ".TIME, so messages have no time.", 0);
		}

		(string? usersTable, IReadOnlyDictionary<string, string> user) = await FindTableWithColumnsAsync(
			"HTUSERBASE",
			["USERID"]).ConfigureAwait(false);
		(string? lastTable, IReadOnlyDictionary<string, string> last) = await FindTableWithColumnsAsync(
			"HTLASTMESSAGE",
			["USERID"]).ConfigureAwait(false);
		(string? filesTable, IReadOnlyDictionary<string, string> files) = await FindTableWithColumnsAsync(
			"HTFILES",
			["FILENAME"]).ConfigureAwait(false);

		// Counts the messages table plus each optional table that was found, so these are not
		// counted among the other tables.
		int supporting = 1 + (usersTable is null ? 0 : 1) + (lastTable is null ? 0 : 1) + (filesTable is null ? 0 : 1);
		// Values are column names as stored. Optional columns are null when absent, including
		// every column of an unresolved optional table.
		HelloTalkColumns columns = new(
			messages,
			message["FRIENDID"],
			message["CONTENT"],
			message.GetValueOrDefault("TS"),
			message.GetValueOrDefault("TIME"),
			message.GetValueOrDefault("ROOMID"),
			message.GetValueOrDefault("MESSAGEID"),
			message.GetValueOrDefault("FROMID"),
			message.GetValueOrDefault("NICKNAME"),
			message.GetValueOrDefault("TRANSFERTYPE"),
			message.GetValueOrDefault("TRANSFERSTATUS"),
			message.GetValueOrDefault("MESSAGETYPE"),
			message.GetValueOrDefault("EXTENDTYPE"),
			message.GetValueOrDefault("TARGETCONTENT"),
			message.GetValueOrDefault("FILENAME"),
			message.GetValueOrDefault("OOB"),
			usersTable,
			usersTable is null ? null : user["USERID"],
			user.GetValueOrDefault("NOTENAME"),
			user.GetValueOrDefault("NICKNAME"),
			user.GetValueOrDefault("USERNAME"),
			lastTable,
			lastTable is null ? null : last["USERID"],
			last.GetValueOrDefault("ROOMID"),
			last.GetValueOrDefault("UNREADCOUNT"),
			last.GetValueOrDefault("TS"),
			last.GetValueOrDefault("TIME"),
			filesTable,
			filesTable is null ? null : files["FILENAME"],
			files.GetValueOrDefault("FILESIZE"),
			files.GetValueOrDefault("AUDIODURATION"),
			files.GetValueOrDefault("URL"),
			files.GetValueOrDefault("LOCALPATH"));
		// For example, 10 tables with 3 in NotChatTables and 2 supporting gives 5; the result is
		// clamped at 0.
		long otherTables = Math.Max(0, tables.Count(name => !NotChatTables.Contains(name, StringComparer.OrdinalIgnoreCase)) - supporting);
		return (columns, null, otherTables);

		// A table that exists but lacks a required column is treated as absent. The empty
		// case-insensitive dictionary makes the later GetValueOrDefault calls return null.
		async Task<(string? Table, IReadOnlyDictionary<string, string> Columns)> FindTableWithColumnsAsync(string table, string[] required)
		{
			string? name = tables.FirstOrDefault(candidate => candidate.Equals(table, StringComparison.OrdinalIgnoreCase));
			if (name is null)
			{
				return (null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
			}

			IReadOnlyDictionary<string, string> found = await MessengerReaderSupport.TableColumnsAsync(
				connection,
				name,
				cancellationToken).ConfigureAwait(false);
			return required.All(found.ContainsKey)
				? (name, found)
				: (null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
		}
	}
}
