/*
 * Describes what one app's message store looked like after inspection, and sends each supported
 * app to the adapter that finds and reads its store. MessengerContainerFileSet carries a
 * container's file list plus a flag for a traversal that did not finish. MessengerStoreDiscovery
 * pairs an optional adapter with schema, protected-store and completeness states, a limitation
 * note and optional unknown-schema counts. Callers check Handles before DiscoverAsync, since any
 * other app throws there. HasFallback pairs with DiscoverFallbackAsync, which returns null instead
 * of throwing for apps without a fallback.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// A protected container's complete regular-file inventory as read at one
/// materialization timestamp.
/// </summary>
/// <param name="Entries">Every visited regular file in deterministic path order.</param>
/// <param name="Truncated">True when a bounded catalog traversal could not complete.</param>
internal sealed record MessengerContainerFileSet(
    IReadOnlyList<BackupEntry> Entries,
    bool Truncated);

/// <summary>Outcome of recognizing and inspecting one app's structured current store.</summary>
internal sealed record MessengerStoreDiscovery(
    IMessengerAdapter? Adapter,
    MessengerSchemaState SchemaState,
    MessengerProtectedStoreState ProtectedState,
    MessengerCompleteness Completeness,
    string Limitation,
    string? SchemaFingerprint = null,
    long UnknownTableCount = 0,
    long UnknownRecordCount = 0,
    bool UnknownCountsAreExact = false)
{
    /// <summary>Known-app store is expressed and client chat rows were parsed.</summary>
    public static MessengerStoreDiscovery Ready(IMessengerAdapter adapter) => new(
        adapter,
        MessengerSchemaState.Recognized,
        MessengerProtectedStoreState.Available,
        MessengerCompleteness.CompleteLocalStore,
        string.Empty);

    /// <summary>A protected store file is present but was not usable from the backup.</summary>
    public static MessengerStoreDiscovery StoreNotBackedUp(string limitation) => new(
        Adapter: null,
        MessengerSchemaState.DatabaseAbsent,
        MessengerProtectedStoreState.Available,
        MessengerCompleteness.UnknownSchema,
        limitation,
        UnknownCountsAreExact: true);

    /// <summary>
    /// Used when a store is found but no adapter is attached for its schema; the fingerprint and
    /// the unknown table and record counts are optional, and exact defaults to false, so counts are
    /// marked inexact unless the caller passes true.
    /// </summary>
    public static MessengerStoreDiscovery NewSchema(
        string limitation,
        string? schemaFingerprint = null,
        long unknownTableCount = 0,
        long unknownRecordCount = 0,
        bool exact = false) => new(
            Adapter: null,
            MessengerSchemaState.NewAppSchema,
            MessengerProtectedStoreState.Available,
            MessengerCompleteness.UnknownSchema,
            limitation,
            schemaFingerprint,
            unknownTableCount,
            unknownRecordCount,
            exact);

    /// <summary>
    /// Unlike StoreNotBackedUp, this leaves UnknownCountsAreExact false and offers no way to supply
    /// a fingerprint or counts, so both stay at their defaults.
    /// </summary>
    public static MessengerStoreDiscovery Damaged(string limitation) => new(
        Adapter: null,
        MessengerSchemaState.Damaged,
        MessengerProtectedStoreState.Available,
        MessengerCompleteness.UnknownSchema,
        limitation);
}

/// <summary>
/// Adapter selection for apps whose current stores are located by path.
/// </summary>
internal static class MessengerStoreReaders
{
    /// <summary>
    /// Names the same ten apps that DiscoverAsync dispatches, so a true result means DiscoverAsync
    /// will not reach its throwing default arm; the two lists have to change together.
    /// </summary>
    public static bool Handles(MessengerAppId app) => app is
        MessengerAppId.Threema or
        MessengerAppId.Viber or
        MessengerAppId.ChatGpt or
        MessengerAppId.Claude or
        MessengerAppId.TikTok or
        MessengerAppId.Slack or
        MessengerAppId.DeepSeek or
        MessengerAppId.RedditChat or
        MessengerAppId.HelloTalk or
        MessengerAppId.Xiaohongshu;

    /// <summary>
    /// Returns the chosen adapter's task directly without awaiting it. Most adapters receive the
    /// whole materializer, but ChatGpt gets only its FileSystem. Only Threema receives the optional
    /// address-book names, which default to null.
    /// </summary>
    public static Task<MessengerStoreDiscovery> DiscoverAsync(
        MessengerAppId app,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        MessengerProtectedDatabaseMaterializer databases,
        CancellationToken cancellationToken,
        AddressBookNames? names = null) => app switch
        {
            MessengerAppId.Threema => ThreemaMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                names,
                cancellationToken),
            MessengerAppId.ChatGpt => ChatGptMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases.FileSystem,
                cancellationToken),
            MessengerAppId.Claude => ClaudeMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.TikTok => TikTokMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.Viber => ViberMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.Slack => SlackMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.DeepSeek => DeepSeekMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.RedditChat => RedditChatMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.HelloTalk => HelloTalkMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            MessengerAppId.Xiaohongshu => XiaohongshuMessengerAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases,
                cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(app), app, "No path-located reader is registered for this app.")
        };

    /// <summary>Only Facebook currently has a non-path-located fallback.</summary>
    public static bool HasFallback(MessengerAppId app) => app is MessengerAppId.FacebookMessenger;

    /// <summary>
    /// For every app but FacebookMessenger this returns an already completed task holding null, so
    /// null means no fallback exists rather than a failed discovery; the Facebook path also
    /// receives storeNote and only the materializer's FileSystem.
    /// </summary>
    public static Task<MessengerStoreDiscovery?> DiscoverFallbackAsync(
        MessengerAppId app,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        MessengerProtectedDatabaseMaterializer databases,
        string storeNote,
        CancellationToken cancellationToken) => app switch
        {
            MessengerAppId.FacebookMessenger => FacebookMessengerNotificationAdapter.DiscoverAsync(
                containers,
                appVersion,
                catalog,
                databases.FileSystem,
                storeNote,
                cancellationToken),
            _ => Task.FromResult<MessengerStoreDiscovery?>(null)
        };
}
