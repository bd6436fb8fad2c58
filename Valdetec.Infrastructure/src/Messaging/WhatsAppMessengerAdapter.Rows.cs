/*
 * Declares the private record types that WhatsAppMessengerAdapter uses to hold values read from
 * its store: flags for which optional store features are present, one flat row per conversation,
 * one row per message, and per-chat-list lookup facts. The records carry values only and have no
 * logic beyond storage and the empty default for ChatListFacts. Other parts of the adapter fill
 * and read them.
 */
using System;
using System.Collections.Generic;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Three independent flags, one per optional feature group. Being a record, two instances are
    /// equal only when all three flags match.
    /// </summary>
    private sealed record StoreFeatures(bool GroupMembers, bool ReceiptInfo, bool MediaMetadata);

    /// <summary>
    /// Positional record with one value per column of a conversation row. LatestMessageId and
    /// MediaId are nullable, so a conversation with no latest message or no media can still be
    /// represented. Draft is its only nullable string.
    /// </summary>
    private sealed record ConversationRow(long Id, double RawDate, string PartnerName, string ContactJid, string CachedPreview,
        long UnreadCount, bool Archived, string? Draft, long SessionType, string AvatarPath, long? LatestMessageId,
        string LatestText, long MessageType, long GroupEventType, long? MediaId, string MediaTitle, string MediaPath,
        string ThumbnailPath, string VCardName, double Latitude, double Longitude);

    private sealed partial record MessageRow
    {
        /// <summary>
        /// The synthesized record equality compares these private fields too. The byte array fields
        /// compare by reference, not by contents.
        /// </summary>
        private readonly long id;
        private readonly double rawDate;
        private readonly string? senderJid;
        private readonly string? pushName;
        private readonly bool fromOwner;
        private readonly string? text;
        private readonly long messageType;
        private readonly long messageStatus;
        private readonly bool starred;
        private readonly long? parentMessageId;
        private readonly long groupEventType;
        private readonly long? mediaId;
        private readonly string? mediaPath;
        private readonly string? thumbnailPath;
        private readonly string? mediaTitle;
        private readonly long mediaBytes;
        private readonly double latitude;
        private readonly double longitude;
        private readonly string? vCardName;
        private readonly string? vCard;
        private readonly string? profilePushName;
        private readonly string? memberJid;
        private readonly string? memberContactName;
        private readonly string? memberFirstName;
        private readonly byte[]? receiptInfo;
        private readonly byte[]? callMetadata;
        private readonly bool liveLocation;

        /// <summary>
        /// The last six parameters default to null, so a caller with no member, receipt or call
        /// data can pass only the first twenty values.
        /// </summary>
        public MessageRow(
            long Id, double RawDate, string? SenderJid, string? PushName, bool FromOwner, string? Text,
            long MessageType, long MessageStatus, bool Starred, long? ParentMessageId, long GroupEventType,
            long? MediaId, string? MediaPath, string? ThumbnailPath, string? MediaTitle, long MediaBytes,
            double Latitude, double Longitude, string? VCardName, string? VCard,
            string? ProfilePushName = null, string? MemberJid = null, string? MemberContactName = null,
            string? MemberFirstName = null, byte[]? ReceiptInfo = null, byte[]? CallMetadata = null)
        {
            id = Id;
            rawDate = RawDate;
            senderJid = SenderJid;
            pushName = PushName;
            fromOwner = FromOwner;
            text = Text;
            messageType = MessageType;
            messageStatus = MessageStatus;
            starred = Starred;
            parentMessageId = ParentMessageId;
            groupEventType = GroupEventType;
            mediaId = MediaId;
            mediaPath = MediaPath;
            thumbnailPath = ThumbnailPath;
            mediaTitle = MediaTitle;
            mediaBytes = MediaBytes;
            latitude = Latitude;
            longitude = Longitude;
            vCardName = VCardName;
            vCard = VCard;
            profilePushName = ProfilePushName;
            memberJid = MemberJid;
            memberContactName = MemberContactName;
            memberFirstName = MemberFirstName;
            receiptInfo = ReceiptInfo;
            callMetadata = CallMetadata;
        }

        /// <summary>
        /// The init accessor lets a with-expression replace the id on a copy while every other
        /// field is carried over unchanged.
        /// </summary>
        public long Id
        {
            get => id;
            init => id = value;
        }

        public double RawDate
        {
            get => rawDate;
            init => rawDate = value;
        }
    }

    private sealed partial record BroadcastRecipients;

    /// <summary>
    /// Recipients is keyed by a long id, and LiveLocationMedia is a set of long ids that supports
    /// membership checks.
    /// </summary>
    private sealed record ChatListFacts(
        IReadOnlyDictionary<long, BroadcastRecipients> Recipients,
        IReadOnlySet<long> LiveLocationMedia
    )
    {
        /// <summary>
        /// This one empty instance is created once by the static initializer and shared by every
        /// caller. Anything that cast its collections back to mutable types and added to them would
        /// change them for every holder of None.
        /// </summary>
        public static ChatListFacts None { get; } = new(
            new Dictionary<long, BroadcastRecipients>(),
            new HashSet<long>());
    }
}
