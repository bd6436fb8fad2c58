using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// One message table: the index of its database, the table name and the conversation hash.
/// </summary>
public sealed record WeChatMessageTable(int DatabaseIndex, string Name, string ConversationHash);
