/*
 * Holds the private data shapes the WhatsApp messenger adapter uses for message rows, paging
 * positions and media attachments. MessageRow exposes its message, media, location, contact-card
 * and group-member values as init-only properties, so they are fixed once an object initializer
 * has set them. It also derives an author identifier and can be deconstructed positionally.
 * MediaReference builds attachment descriptions from a stored path, filling in a file name and
 * MIME type when none is given.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private sealed partial record MessageRow
    {
        /// <summary>
        /// Each property here reads and writes its own backing field, and the init accessors allow
        /// assignment only during object initialization or a with expression.
        /// </summary>
        public string? SenderJid { get => senderJid; init => senderJid = value; }
        public string? PushName { get => pushName; init => pushName = value; }
        public bool FromOwner { get => fromOwner; init => fromOwner = value; }
        public string? Text { get => text; init => text = value; }
        public long MessageType { get => messageType; init => messageType = value; }
        public long MessageStatus { get => messageStatus; init => messageStatus = value; }
        public bool Starred { get => starred; init => starred = value; }
        public long? ParentMessageId { get => parentMessageId; init => parentMessageId = value; }
        public long GroupEventType { get => groupEventType; init => groupEventType = value; }
        public long? MediaId { get => mediaId; init => mediaId = value; }
        public string? MediaPath { get => mediaPath; init => mediaPath = value; }
        public string? ThumbnailPath { get => thumbnailPath; init => thumbnailPath = value; }
        public string? MediaTitle { get => mediaTitle; init => mediaTitle = value; }
        public long MediaBytes { get => mediaBytes; init => mediaBytes = value; }
        public double Latitude { get => latitude; init => latitude = value; }
        public double Longitude { get => longitude; init => longitude = value; }
        public string? VCardName { get => vCardName; init => vCardName = value; }
        public string? VCard { get => vCard; init => vCard = value; }
        public string? ProfilePushName { get => profilePushName; init => profilePushName = value; }
        public string? MemberJid { get => memberJid; init => memberJid = value; }
        public string? MemberContactName { get => memberContactName; init => memberContactName = value; }
        public string? MemberFirstName { get => memberFirstName; init => memberFirstName = value; }
        public byte[]? ReceiptInfo { get => receiptInfo; init => receiptInfo = value; }
        public byte[]? CallMetadata { get => callMetadata; init => callMetadata = value; }

        /// <summary>
        /// Prefers the group member identifier over the sender, trimming whichever is used. With
        /// MemberJid " a@g " and SenderJid "b@s" the result is "a@g". With MemberJid null or
        /// whitespace the result is the trimmed SenderJid, and it is null when SenderJid is null.
        /// </summary>
        public string? AuthorJid =>
            string.IsNullOrWhiteSpace(MemberJid)
                ? SenderJid?.Trim()
                : MemberJid.Trim();

        public bool LiveLocation { get => liveLocation; init => liveLocation = value; }

        /// <summary>
        /// Supports positional deconstruction into 26 variables in this exact order, starting with
        /// Id and RawDate. Callers binding by position depend on this order, so inserting or
        /// reordering parameters shifts every later value. LiveLocation and AuthorJid are not among
        /// the outputs.
        /// </summary>
        public void Deconstruct(
            out long Id,
            out double RawDate,
            out string? SenderJid,
            out string? PushName,
            out bool FromOwner,
            out string? Text,
            out long MessageType,
            out long MessageStatus,
            out bool Starred,
            out long? ParentMessageId,
            out long GroupEventType,
            out long? MediaId,
            out string? MediaPath,
            out string? ThumbnailPath,
            out string? MediaTitle,
            out long MediaBytes,
            out double Latitude,
            out double Longitude,
            out string? VCardName,
            out string? VCard,
            out string? ProfilePushName,
            out string? MemberJid,
            out string? MemberContactName,
            out string? MemberFirstName,
            out byte[]? ReceiptInfo,
            out byte[]? CallMetadata)
        {
            Id = this.Id;
            RawDate = this.RawDate;
            SenderJid = this.SenderJid;
            PushName = this.PushName;
            FromOwner = this.FromOwner;
            Text = this.Text;
            MessageType = this.MessageType;
            MessageStatus = this.MessageStatus;
            Starred = this.Starred;
            ParentMessageId = this.ParentMessageId;
            GroupEventType = this.GroupEventType;
            MediaId = this.MediaId;
            MediaPath = this.MediaPath;
            ThumbnailPath = this.ThumbnailPath;
            MediaTitle = this.MediaTitle;
            MediaBytes = this.MediaBytes;
            Latitude = this.Latitude;
            Longitude = this.Longitude;
            VCardName = this.VCardName;
            VCard = this.VCard;
            ProfilePushName = this.ProfilePushName;
            MemberJid = this.MemberJid;
            MemberContactName = this.MemberContactName;
            MemberFirstName = this.MemberFirstName;
            ReceiptInfo = this.ReceiptInfo;
            CallMetadata = this.CallMetadata;
        }
    }

    /// <summary>
    /// The two cursor records pair a raw date with a row id. As records, they compare by value, so
    /// two cursors with the same pair are equal.
    /// </summary>
    private sealed record ConversationCursor(double RawDate, long RowId);
    private sealed record MessageCursor(double RawDate, long RowId);

    /// <summary>
    /// Caption is not a constructor parameter, so FromPath leaves it null. Callers add it with an
    /// initializer or a with expression.
    /// </summary>
    private sealed record MediaReference(
        string? Path,
        string? ThumbnailPath,
        string FileName,
        string? MimeType,
        long? ByteLength)
    {
        public string? Caption { get; init; }

        /// <summary>
        /// When the caller gives no MIME type, it is derived from the path through MimeFromName.
        /// The file name falls back to "attachment" when PathFileName yields null, so FileName is
        /// never null. For example, a null path with no MIME type gives FileName "attachment", and
        /// the MIME type comes from MimeFromName(null). The byte length is passed through
        /// unchanged, null included.
        /// </summary>
        public static MediaReference FromPath(string? path, string? thumbnailPath, string? mimeType, long? byteLength)
        {
            return new MediaReference(
                path,
                thumbnailPath,
                PathFileName(path) ?? "attachment",
                mimeType ?? MimeFromName(path),
                byteLength);
        }
    }
}
