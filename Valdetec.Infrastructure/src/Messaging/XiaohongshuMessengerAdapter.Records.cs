using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class XiaohongshuMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Names are kept exactly as read. The chat list's "Chat_id" differs from the messages'
    /// "chat_id", and both the Chats and User tables use "Nickname", so each needs its own member.
    /// </summary>
    private sealed record XiaohongshuColumns(
        string MessagesTable = "Message", string ChatId = "chat_id", string Content = "content",
        string Sender = "sender", string CreateTime = "create_time",
        string FormatTime = "formatTime", string GroupId = "group_id", string GroupChat = "group_chat",
        string LocalChatUser = "local_chat_user", string MessageId = "message_id",
        string Receiver = "receiver", string SenderName = "sender_name",
        string ContentType = "content_type", string SubType = "sub_type",
        string SendStatus = "send_status", string Spam = "is_spam",
        string ImageName = "Image_name", string VoiceName = "Voice_name",
        string VoiceDuration = "voice_duration", string VideoName = "Video_name",
        string VideoDuration = "video_duration", string VoiceText = "voice_text",
        string Translation = "translation", string QuotedContent = "quoted_content",
        string ChatsTable = "Chats", string ListChatId = "Chat_id", string ChatNickname = "Nickname",
        string ChatUserName = "UserName", string ChatLastContent = "last_message_content",
        string ChatActivated = "last_message_time", string ChatUnread = "Unread_Count",
        string ChatMuted = "Mute", string ChatBlocked = "isBlock",
        string ChatPinned = "Top", string ChatOwner = "utoken",
        string UsersTable = "User", string UserId = "UserId", string UserLocalId = "local_id",
        string UserNickname = "Nickname", string UserName = "name", string UserAccountName = "red_id");

    private sealed record ListedChat(
        string Name, string LastContent, DateTimeOffset? Activated, long Unread,
        bool Muted, bool Blocked, bool Pinned);

    /// <summary>
    /// RemoteOnly defaults to false, so only parts constructed with true are marked remote-only.
    /// </summary>
    private sealed record MediaPart(string Part, string Label, string LocalName,
        bool RemoteOnly = false);

    // One message row in UI terms: a text bubble, or media/link resources.
    private sealed record Shown(TimelineEventKind Kind, string? Text, MediaPart? Media,
        string? ContentState, IReadOnlyList<string> Links)
    {
        /// <summary>
        /// Text rows preview at most 240 characters of the text, and a null text gives an empty
        /// preview. Other kinds prefer the media label and fall back to the first line, so "a\nb"
        /// with no media previews as "a". The preview is null when both are null.
        /// </summary>
        public string? Preview => Kind == TimelineEventKind.Message
            ? MessengerReaderSupport.Truncate(Text ?? "", 240) : (Media?.Label ?? Text?.Split('\n')[0]);
    }
}
