namespace Valdetec.Core.Messaging;

/// <summary>
/// The messaging apps the program knows. Values are stored by number (search index), so new
/// members go at the end.
/// </summary>
public enum MessengerAppId
{
    Unknown,
    None,
    AppleMessages,
    Messages,
    IMessage,
    WhatsApp,
    WhatsAppBusiness,
    Telegram,
    Signal,
    SignalDesktop,
    Viber,
    WeChat,
    Line,
    LinePersonal,
    LineCorporate,
    KakaoTalk,
    Threema,
    Discord,
    Slack,
    Snapchat,
    TikTok,
    Instagram,
    InstagramDirect,
    FacebookMessenger,
    FacebookMessengerLightspeed,
    Messenger,
    Skype,
    Wire,
    Session,
    SimpleX,
    ElementX,
    Zalo,
    QQ,
    BiP,
    Bigo,
    Imo,
    Botim,
    TamTam,
    YandexMessenger,
    VkTeams,
    MailRu,
    Pachca,
    Mattermost,
    GroupMe,
    Band,
    JusTalk,
    IceChat,
    HelloTalk,
    LinkedIn,
    RedditChat,
    X,
    Gmail,
    Zoom,
    ChatGpt,
    Claude,
    DeepSeek,
    Xiaohongshu,
    XiaohongshuDirectMessages,
    Soniq,
    Happy
}

/// <summary>Why an app's chats are left out of what the program shows.</summary>
public enum MessengerChatsLeftOutReason
{
    None,
    EndToEndEncryptedBackup
}

/// <summary>An opaque position in an adapter's listing; only the adapter that made it reads its token.</summary>
public sealed record MessengerCursor(string Token);

/// <summary>One page of an adapter's listing, and the cursor of the next page or null at the end.</summary>
public sealed record MessengerPage<T>(IReadOnlyList<T> Items, MessengerCursor? Next);

/// <summary>
/// One secret an app keeps in the backup's keychain. The secret is only lent out through
/// <see cref="Read{TResult}"/> and is zeroed on <see cref="Dispose"/>.
/// </summary>
public sealed class MessengerKeychainEntry(string service, string account, byte[] secret) : IDisposable
{
    private bool _disposed;

    public string Service { get; } = service;

    public string Account { get; } = account;

    public TResult Read<TResult>(MessengerSecretReader<TResult> reader)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return reader(secret);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret);
    }
}
