/*
 * Immutable value records: one for a message attachment with its size, state, domain and relative
 * path, and one for a tapback summary that lists senders and may carry a sticker attachment.
 */
using System.Collections.Generic;

namespace Valdetec.Core.Categories;

public sealed record MessageAttachment(
    long RowId,
    string Name,
    string MimeType,
    long TotalBytes,
    AttachmentState State,
    string Domain,
    string RelativePath,
    bool IsSticker = false,
    bool IsAudioMessage = false,
    string? Uti = null,
    string? TransferGuid = null,
    bool IsInICloud = false);

public sealed record TapbackSummary(
    TapbackKind Kind,
    string? Emoji,
    IReadOnlyList<string> From,
    MessageAttachment? Sticker = null,
    bool FromMe = false);
