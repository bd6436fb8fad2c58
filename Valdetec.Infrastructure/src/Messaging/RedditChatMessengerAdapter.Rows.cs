/*
 * Declares two private data shapes for the adapter: an immutable record holding one stored
 * message's fields with its row id and sort time, and a mutable per-channel tally of counts,
 * senders, time span and preview.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class RedditChatMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Every field except RowId and SortTime is nullable, so readers must handle missing values.
    /// </summary>
    private sealed record MessageRow(
        long RowId,
        double SortTime,
        string? Id,
        string? Sender,
        string? Body,
        string? Image,
        string? Gif,
        string? Type,
        string? State,
        string? CustomType,
        string? FailedReason,
        object? Timestamp);

    private sealed class ChannelStats(object key)
    {
        public object Key { get; } = key;
        public int MessageCount { get; set; }
        /// <summary>
        /// Ordinal comparison counts "Ann" and "ann" as two distinct senders.
        /// </summary>
        public HashSet<string> Senders { get; } = new(StringComparer.Ordinal);
        public DateTimeOffset? FirstAt { get; set; }
        public DateTimeOffset? LastAt { get; set; }
        /// <summary>The raw timestamp value of the channel's newest message.</summary>
        public object? LatestValue { get; set; }
        public string? Preview { get; set; }
    }
}
