using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The outcome of a successful archive export.
/// </summary>
public sealed record MessengerPdfArchiveResult(
    string Path,
    int AppCount,
    int ConversationCount,
    long EventCount,
    int AttachmentCount,
    IReadOnlyDictionary<MessengerAppId, string> SkippedApps);
