/*
 * Two immutable records hold one message (its kind, sender, text, preview, links, extra string
 * fields and attachments) and each attachment's index, file name, MIME type, size, label and
 * fields.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed record FacebookLegacyMessage(
    TimelineEventKind Kind,
    bool IsRegistered,
    long? TypeCode,
    string? SenderId,
    string? Text,
    string? Preview,
    IReadOnlyList<FacebookLegacyAttachment> Attachments,
    IReadOnlyList<string> Links,
    IReadOnlyDictionary<string, string> Fields,
    bool? IsGroupThreadKey);

/// <summary>
/// ByteLength is nullable, so an unknown size stays distinct from a size of zero.
/// </summary>
internal sealed record FacebookLegacyAttachment(
    int Index,
    string FileName,
    string MimeType,
    long? ByteLength,
    string Label,
    IReadOnlyDictionary<string, string> Fields);
