/*
 * Exposes voicemail as a category by handing every operation to a single VoicemailStores built
 * from the session databases, the catalog and the optional file system. Summaries count the loaded
 * rows and carry the loaded note, while listing returns those same rows.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Files;

namespace Valdetec.Infrastructure.Categories;

public sealed class VoicemailProvider : IVoicemailProvider
{
    private readonly VoicemailStores _stores;

    public VoicemailProvider(SessionDatabases databases, IBackupCatalog catalog, IBackupFileSystem? files = null)
    {
        _stores = new VoicemailStores(databases, catalog, files);
    }

    public CategoryId Id => CategoryId.Voicemail;

    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) => _stores.ProbeAsync(cancellationToken);

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        VoicemailStores.Loaded loaded = await _stores.LoadedAsync(cancellationToken).ConfigureAwait(false);
        return new CategorySummary(loaded.Rows.Count, "voicemail", loaded.Note);
    }

    public async Task<IReadOnlyList<VoicemailRecord>> ListAsync(CancellationToken cancellationToken)
    {
        VoicemailStores.Loaded loaded = await _stores.LoadedAsync(cancellationToken).ConfigureAwait(false);
        return loaded.Rows;
    }

    /// <summary>
    /// Transcripts come straight from VoicemailStores, keyed by a long, separately from the rows.
    /// </summary>
    public Task<IReadOnlyDictionary<long, string>> ListTranscriptsAsync(CancellationToken cancellationToken) =>
        _stores.TranscriptsAsync(cancellationToken);
}
