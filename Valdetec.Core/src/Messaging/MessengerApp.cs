namespace Valdetec.Core.Messaging;

/// <summary>
/// What a Valdetec Probe measures for one installed messaging application.
/// </summary>
public sealed record MessengerProbeResult(
    MessengerAppId App,
    string BundleIdentifier,
    string? AppVersion,
    string? SchemaFingerprint,
    MessengerSchemaState SchemaState,
    MessengerProtectedStoreState ProtectedStoreState,
    MessengerCompleteness Completeness,
    IReadOnlyList<MessengerContainer> Containers,
    bool UnknownCountsAreExact,
    long UnknownTableCount,
    long UnknownRecordCount,
    string? Limitation)
{
    /// <summary>
    /// Whether the preview's chat list is the whole conversation store or a part of it, and why.
    /// </summary>
    public MessengerChatsLeftOutReason ChatsLeftOut { get; init; }
}

/// <summary>
/// Container-level metadata: no contents are included, only the locator information.
/// </summary>
public sealed record MessengerContainer(
    string Domain,
    string RelativePath,
    long FileCount,
    long TotalBytes,
    bool IsAppGroup);
