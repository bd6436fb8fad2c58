/*
 * Turns timeline events and conversation summaries into the short readable strings used in chat
 * views and exports: message bodies, sender names, attachment labels, kind words and completeness
 * sentences. Body falls back to EventFallback when text is blank or the payload is marked
 * encrypted-unavailable, and both of its paths pass through StripPrivateUseGlyphs. Sender names
 * come from ResolveIncomingSender, which tries the conversation title, then the event's display
 * name, then its address, and rejects opaque identifiers at each step. IncomingSender can then map
 * a handle-shaped result through a caller-supplied resolver. All members are static and share no
 * state.
 */
using Valdetec.Core.Messaging;
using System.Text;

namespace Valdetec.Desktop.Services;

internal static class MessengerEventPresentation
{
    /// <summary>
    /// ResolveIncomingSender returns this as its last fallback, and it also compares display names
    /// against it, so a stored name equal to this text is treated as absent.
    /// </summary>
    public const string UnknownSender = "Unknown sender";

    public static string Body(TimelineEvent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var raw = item.Content?.Text;
        // The encrypted-unavailable check comes before the text check, so an event carrying that
        // marker shows the fallback line even when it has text.
        if (HasUnavailableEncryptedPayload(item) || string.IsNullOrWhiteSpace(raw)) return StripPrivateUseGlyphs(EventFallback(item));
        // Some apps store a placeholder glyph (a Unicode private-use-area character, eg U+F0029) for
        // media they could not represent (mostly locked/encrypted messages, often alongside a real
        // file name). That character has no font glyph and renders as an empty box. Real emoji live
        // outside the private-use ranges, so dropping them never removes a genuine emoji reaction.
        var cleaned = StripPrivateUseGlyphs(raw);
        // Stripping also trims, so text made only of a private-use glyph and spaces comes out
        // empty and gets this line instead of a blank body.
        return cleaned.Length == 0 ? "Emoji that can't be displayed" : cleaned;
    }

    public static string ExportBody(TimelineEvent item)
    {
        var body = Body(item);
        // The prefix is added only when the reaction carried text: a textless reaction already
        // reads "Reaction" from the fallback, while a stored "👍" exports as "Reacted 👍".
        return item.Kind == TimelineEventKind.Reaction
            && !string.IsNullOrWhiteSpace(item.Content?.Text)
                ? "Reacted " + body : body;
    }

    public static string IncomingSender(TimelineEvent item, ConversationSummary? conversation,
        Func<string, string>? resolveHandle)
    {
        ArgumentNullException.ThrowIfNull(item);
        var sender = ResolveIncomingSender(item, conversation);
        // Only values that HandleResolver.LooksLikeHandle accepts go to the resolver, and a null
        // result keeps the unresolved sender.
        return resolveHandle is not null
            && Core.Categories.HandleResolver.LooksLikeHandle(sender)
                ? resolveHandle(sender) ?? sender : sender;
    }

    /// <summary>Messages the owner sent read as <paramref name="ownerLabel"/>; all others name
    /// their incoming sender.</summary>
    public static string Sender(TimelineEvent item, ConversationSummary? conversation,
        Func<string, string>? resolveHandle, string ownerLabel = "Me") =>
        item.IsFromOwner ? ownerLabel : IncomingSender(item, conversation, resolveHandle);

    /// <summary>
    /// Wraps ResolveName as the delegate; a null resolver gives null, so IncomingSender skips
    /// resolution.
    /// </summary>
    public static Func<string, string>? Resolver(Core.Categories.HandleResolver? names) =>
        names is null ? null : names.ResolveName;

    /// <summary>
    /// Any value not listed here gets the same best-effort sentence as UnknownSchema.
    /// </summary>
    public static string CompletenessSentence(MessengerCompleteness completeness) => completeness switch
    {
        MessengerCompleteness.CompleteLocalStore =>
            "Every message this iPhone kept for this chat is included.",
        MessengerCompleteness.PartialSynchronizedCache =>
            "Only part of the history is included. This app keeps older messages online, and the iPhone had only a recent copy.",
        MessengerCompleteness.PartiallyEvictedMedia =>
            "All messages the iPhone kept are included. Some photos, videos or files were stored only online and could not be included.",
        MessengerCompleteness.CloudOnly =>
            "This app keeps its history online, so the backup has little or none of it.",
        MessengerCompleteness.ProtectedKeyUnavailable =>
            "Some of this history is locked by the app and could not be read.",
        MessengerCompleteness.UnknownSchema =>
            "This app's history was read on a best-effort basis.",
        MessengerCompleteness.LocalStoreNotBackedUp =>
            "This app's message history was not part of the iPhone backup.",
        MessengerCompleteness.NotificationCopiesOnly =>
            "These chats were rebuilt from the app's notifications on this iPhone: messages it alerted you to, your messages someone reacted to, and the photos it saved. The app's own chat history was not part of the iPhone backup, so most messages are missing.",

        _ => "This app's history was read on a best-effort basis."
    };

    /// <summary>
    /// Lower-case nouns meant to sit inside a sentence; values outside the enum read "other".
    /// </summary>
    public static string KindWord(TimelineEventKind kind) => kind switch
    {
        TimelineEventKind.Message => "message",
        TimelineEventKind.Reply => "reply",
        TimelineEventKind.Reaction => "reaction",
        TimelineEventKind.Edit => "edit",
        TimelineEventKind.Deletion => "deleted message",
        TimelineEventKind.Attachment => "attachment",
        TimelineEventKind.Call => "call",
        TimelineEventKind.Membership => "membership change",
        TimelineEventKind.Poll => "poll",
        TimelineEventKind.Location => "location",
        TimelineEventKind.SharedPost => "shared post",
        TimelineEventKind.SystemNotice => "conversation update",
        TimelineEventKind.StoryOrStatus => "story or status",
        TimelineEventKind.ChannelPost => "channel post",
        TimelineEventKind.Unknown => "other",
        _ => "other"
    };

    /// <summary>Card media label: the app's label when it named one, the stored name otherwise.</summary>
    public static string AttachmentLabel(MessageAttachmentContent attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // mediaLabel counts only when it is present and not blank, and it is trimmed.
        var label = attachment.AppFields.TryGetValue("mediaLabel", out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim() : null;
        // A missing or generic label ("File", "Attachment"), or one the stored file name already
        // begins with, gives way to the stored file name.
        var defaultLabel = label is null
            || label.Equals("File", StringComparison.OrdinalIgnoreCase)
            || label.Equals("Attachment", StringComparison.OrdinalIgnoreCase);
        // Example: label "Photo" with file "Photo 1.jpg" yields the file name, because the file
        // name starts with "Photo "; label "Voice note" with file "a.m4a" keeps the label. With no
        // label and no file name, the result is "Attachment".
        if (!string.IsNullOrWhiteSpace(attachment.FileName)
            && (defaultLabel || attachment.FileName.StartsWith(label + " ", StringComparison.OrdinalIgnoreCase)))
            return attachment.FileName;
        return label ?? "Attachment";
    }

    internal static string EventFallback(TimelineEvent item)
    {
        // A payloadState marker on the event's own fields overrides the kind-based line. Only the
        // event's fields are read here, not its content's.
        if (item.AppFields.TryGetValue("payloadState", out var state))
        {
            if (state.Equals("encrypted-unavailable", StringComparison.OrdinalIgnoreCase))
                return "Encrypted message unavailable";
            if (state.Equals("text-not-in-backup", StringComparison.OrdinalIgnoreCase))
                return "Message text not in this backup";
        }

        // For Attachment and unlisted kinds, an empty string is returned when attachments exist,
        // so only the attachment row shows. A null Content makes the count comparison false and
        // selects the text label.
        return item.Kind switch
        {
            // A tombstone carries no text; say what happened rather than the generic line.
            TimelineEventKind.Deletion => "Message deleted",
            TimelineEventKind.Call => "Call",
            TimelineEventKind.Membership => "Conversation update",
            TimelineEventKind.SystemNotice => "Conversation update",
            TimelineEventKind.Reaction => "Reaction",
            TimelineEventKind.Attachment => item.Content?.Attachments.Count > 0 ? string.Empty : "Attachment",
            TimelineEventKind.Location => "Shared a location",
            TimelineEventKind.Poll => "Poll",
            TimelineEventKind.StoryOrStatus => "Replied to a story",
            TimelineEventKind.SharedPost => "Shared a post",
            TimelineEventKind.Unknown => item.AppFields.TryGetValue("contentLabel", out var contentLabel) && !string.IsNullOrWhiteSpace(contentLabel) ? contentLabel : "Valdetec can't show this kind of message yet",
            // An edit without the revised text has nothing of its own to show.
            TimelineEventKind.Edit => "Edited a message",
            // A channel post without text is media only; the attachment row carries it.
            TimelineEventKind.ChannelPost => "Channel post",
            _ => item.Content?.Attachments.Count > 0 ? string.Empty : "Message with no stored text"
        };
    }

    /// <summary>
    /// Either the event's fields or its content's fields can carry the marker.
    /// </summary>
    internal static bool HasUnavailableEncryptedPayload(TimelineEvent item) =>
        PayloadStateIsUnavailable(item.AppFields) ||
        (item.Content is not null && PayloadStateIsUnavailable(item.Content.AppFields));

    private static bool PayloadStateIsUnavailable(IReadOnlyDictionary<string, string> fields) =>
        fields.TryGetValue("payloadState", out var state) &&
        state.Equals("encrypted-unavailable", StringComparison.OrdinalIgnoreCase);

    internal static string StripPrivateUseGlyphs(string value)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(value)) return value;
        var hasPrivateUse = false;
        foreach (var rune in value.EnumerateRunes())
            if (IsPrivateUse(rune.Value)) { hasPrivateUse = true; break; }
        // The first pass avoids building a new string when nothing needs removing; such a value is
        // returned untrimmed, while a stripped one is trimmed.
        if (!hasPrivateUse) return value;
        var builder = new StringBuilder(value.Length);
        // Works on runes so that a supplementary code point such as U+F0029 is tested whole rather
        // than as two surrogate halves.
        foreach (var rune in value.EnumerateRunes())
            if (!IsPrivateUse(rune.Value)) builder.Append(rune.ToString());
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Covers the BMP private-use block U+E000–U+F8FF and every code point from U+F0000 up, which
    /// spans both supplementary private-use planes.
    /// </summary>
    private static bool IsPrivateUse(int codePoint) =>
        codePoint is (>= 0xE000 and <= 0xF8FF) or >= 0xF0000;

    /// True when a sender label is an account identifier, not a person's name: an "@lid" address,
    /// or a long unbroken hex token, which is the shape opaque account handles take.
    internal static bool IsOpaqueIdentifier(string? value)
    {
        // The "@lid" test runs before the length check, so short values ending in it also count.
        if (value?.EndsWith("@lid", StringComparison.OrdinalIgnoreCase) == true) return true;
        if (string.IsNullOrWhiteSpace(value) || value.Length < 20) return false;
        if (value.Contains('@', StringComparison.Ordinal) || value.Contains(' ', StringComparison.Ordinal)) return false;
        // At least 20 characters with all but two being hex digits: a 32-digit hex token passes,
        // and a token with up to two hyphens still passes.
        return value.Count(Uri.IsHexDigit) >= value.Length - 2; // pure-hex runs only; real names rarely are
    }

    internal static bool IsProvenDirectConversation(ConversationSummary? conversation)
    {
        // Group and channel kinds are never direct and the Direct kind always is. Other kinds
        // count only when an "isGroup" app field parses as false; a missing or unparsable field
        // fails.
        if (conversation is null || conversation.Kind is MessengerConversationKind.Group or MessengerConversationKind.Channel) return false;
        if (conversation.Kind == MessengerConversationKind.Direct) return true;
        return conversation.AppFields.TryGetValue("isGroup", out var group) && bool.TryParse(group, out var isGroup) && !isGroup;
    }

    internal static string ResolveIncomingSender(TimelineEvent item, ConversationSummary? conversation)
    {
        var proven = IsProvenDirectConversation(conversation);
        var conversationScoped = item.AppFields.TryGetValue("senderScope", out var scope)
            && scope.Equals("conversation", StringComparison.OrdinalIgnoreCase);
        // In a proven direct chat, or when the event marks its sender as conversation-scoped, the
        // title names the sender. It does not when the conversation has an "assistant" field, or
        // when the title is blank, opaque or starts with the generic "WhatsApp conversation "
        // prefix.
        if ((proven || conversationScoped) && conversation?.AppFields.ContainsKey("assistant") != true
            && !string.IsNullOrWhiteSpace(conversation?.Title)
            && !IsOpaqueIdentifier(conversation.Title)
            && !conversation.Title!.StartsWith("WhatsApp conversation ", StringComparison.OrdinalIgnoreCase))
            return conversation.Title;

        // Next comes the event's display name, skipping opaque values and the UnknownSender text
        // itself.
        if (!string.IsNullOrWhiteSpace(item.SenderDisplayName)
            && !IsOpaqueIdentifier(item.SenderDisplayName)
            && !item.SenderDisplayName.Equals(UnknownSender, StringComparison.OrdinalIgnoreCase))
            return item.SenderDisplayName;

        // The address is the last real candidate and also must not be opaque.
        if (!string.IsNullOrWhiteSpace(item.SenderAddress) && !IsOpaqueIdentifier(item.SenderAddress))
            return item.SenderAddress;

        return UnknownSender;
    }
}
