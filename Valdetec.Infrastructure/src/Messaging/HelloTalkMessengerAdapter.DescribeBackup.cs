/*
 * Summarizes a HelloTalk backup as a messenger profile built from the stores opened for a lookup,
 * returning null when none open.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using static Valdetec.Infrastructure.Messaging.MessengerReaderSupport;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class HelloTalkMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public MessengerTypes Type => MessengerTypes.HelloTalk;

    public async Task<MessengerProfile?> DescribeBackupAsync(MetadataLookup lookup, CancellationToken ct)
    {
        IReadOnlyList<HelloTalkStore> stores = await OpenStoresAsync(lookup, ct).ConfigureAwait(false);
        if (stores.Count == 0)
            return null;

        // Containers from all stores are pooled, and DistinctBy keeps only the first container for
        // each domain when the sources are built.
        IEnumerable<MessengerContainer> containers = stores.SelectMany(store => store.Database.Containers);
        return new MessengerProfile(
            Messengers.HelloTalkName,
            MessengerTypes.HelloTalk,
            containers.DistinctBy(container => container.Domain).Select(
                container => new MessengerSource(container.Domain, container.RelativePath, container.FileId)),
            stores.DistinctBy(store => store.Database.Schema.Sha256).Sum(store => store.Database.EncryptedBytes));
    }

}
