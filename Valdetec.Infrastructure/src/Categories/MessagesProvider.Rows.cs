using System;
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The Messages provider — lists the iMessage + SMS conversations from sms.db and reads
/// one thread, decoding <c>attributedBody</c>/<c>payload_data</c>.
/// </summary>
public sealed partial class MessagesProvider : IMessagesProvider
{
    /// <summary>
    /// The raw sms.db messages row, read straight off the cursor and mapped to the
    /// domain afterwards. It carries the raw Apple date too, so the mapper can derive
    /// the absent wall-clock for a NULL-date row.
    /// </summary>
    private sealed record MessageRow
    {
        /// <summary>The sms.db ROWID — last ordering/paging tiebreaker.</summary>
        public required long RowId { get; init; }
        /// <summary>The plugin-stable message.guid.</summary>
        public required string Guid { get; init; }
        /// <summary>The raw Apple-epoch sent date.</summary>
        public required long RawDate { get; init; }
        /// <summary>True when the row's <c>date</c> is NULL (delivery-only).</summary>
        public required bool HasNullDate { get; init; }
        /// <summary>The raw <c>date_delivered</c>.</summary>
        public required long RawDateDelivered { get; init; }
        /// <summary>The raw <c>date_read</c>.</summary>
        public required long RawDateRead { get; init; }
        /// <summary>True when the message was sent from this device's owner.</summary>
        public required bool IsFromMe { get; init; }
        /// <summary>The joined handle.id — the phone number/email.</summary>
        public string? SenderId { get; init; }
        /// <summary>The plain text column.</summary>
        public string? Text { get; init; }
        /// <summary>The rich-text attributedBody BLOB; null when the query did not select it.</summary>
        public byte[]? Body { get; init; }
        /// <summary>
        /// True when the SQL selected a length-only probe instead of the full
        /// <c>attributedBody</c> BLOB.
        /// </summary>
        public bool HadOversizeBody { get; init; }
        /// <summary>service — iMessage|SMS.</summary>
        public string? Service { get; init; }
        /// <summary>date_edited (Apple epoch); 0 when never edited.</summary>
        public long DateEdited { get; init; }
        /// <summary>date_retracted (Apple epoch); 0 when not unsent.</summary>
        public long DateRetracted { get; init; }
        /// <summary>The raw <c>item_type</c>.</summary>
        public long ItemType { get; init; }
        /// <summary>The iMessage app balloon bundle id.</summary>
        public string? BalloonBundleId { get; init; }
        /// <summary>
        /// A length probe of <c>payload_data</c>, not the BLOB itself.
        /// </summary>
        public long PayloadLength { get; init; }
        /// <summary>
        /// The <c>payload_data</c> BLOB, when a query selected it.
        /// </summary>
        public byte[]? Payload { get; init; }
        /// <summary>The raw <c>group_action_type</c>.</summary>
        public long GroupActionType { get; init; }
        /// <summary>The group display name in effect when this event fired.</summary>
        public string? GroupTitle { get; init; }
        /// <summary>
        /// Not required and nullable, so a row that never sets it, or reads it as NULL, carries
        /// null rather than an empty string. It is kept raw here, alongside GroupActionType and
        /// GroupTitle, and is left to the mapper to interpret.
        /// </summary>
        public string? OtherHandleId { get; init; }
        /// <summary>The raw share status.</summary>
        public long ShareStatus { get; init; }
        /// <summary>The raw share direction.</summary>
        public long ShareDirection { get; init; }
        /// <summary>True when <see cref="ShareDirection"/> is non-null.</summary>
        public bool HasShareDirection { get; init; }
        /// <summary>
        /// Optional, unlike the required RowId and Guid, so null here means the row names no
        /// originator. When set it holds a guid string of the same kind as Guid, which the record
        /// keeps as given without checking it against any other row.
        /// </summary>
        public string? ThreadOriginatorGuid { get; init; }
        /// <summary>The message summary info blob.</summary>
        public byte[]? SummaryInfo { get; init; }
        /// <summary>expressive_send_style_id — bubble/screen effect, empty for most.</summary>
        public string? ExpressiveSendStyleId { get; init; }
        /// <summary>is_audio_message — a recorded voice message.</summary>
        public required bool IsAudioMessage { get; init; }
    }

    /// <summary>
    /// A reaction row — the slim tuple of the targeted message, part, reaction type,
    /// emoji, direction, sender and row id.
    /// </summary>
    private readonly record struct ReactionRow(
        string Target, string Part, long Type, string? Emoji, bool FromMe, string? Sender, long RowId);

    /// <summary>
    /// A reduced per-target effective reaction.
    /// </summary>
    private readonly record struct ReactionSlot(int Kind, string? Emoji, bool FromMe, long RowId);

    /// <summary>
    /// The raw sms.db attachment join row.
    /// </summary>
    private sealed record RawAttachment(
        long MessageId,
        long RowId,
        string? Filename,
        string? TransferName,
        string? Mime,
        long Bytes,
        bool IsSticker,
        string? Uti,
        string? Guid,
        bool Hidden,
        bool SyncedToICloud = false)
    {
        /// <summary>
        /// An iMessage app plugin payload (an URL/app preview card), not a message-part
        /// file. Detected by the Apple-generated suffix on <c>filename</c>/<c>transfer_name</c>.
        /// </summary>
        public bool IsPluginPayload =>
            (Filename?.EndsWith(".pluginPayloadAttachment", StringComparison.OrdinalIgnoreCase) ?? false)
            || (TransferName?.EndsWith(".pluginPayloadAttachment", StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>
        /// True when the UTI/mime identifies raster image content.
        /// </summary>
        public bool LooksLikeImage =>
            (Mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false)
            || Uti is "public.jpeg" or "public.heic" or "public.heif" or "public.tiff"
                  or "public.png" or "com.compuserve.gif" or "org.webmproject.webp"
                  or "public.image";
    }
}
