/*
 * Opens one journal per restore operation as a .jsonl file inside a root directory. The root is
 * created on demand, and the journal is initialized before it is returned. Entry times come from
 * the injected TimeProvider, or from the system clock when none is given.
 */
using System.Security.Cryptography;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Crypto;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Creates file-backed restore execution journals below a root directory.
/// </summary>
public sealed class RestoreJournalFactory : IRestoreJournalFactory
{
    private readonly string root;
    private readonly TimeProvider timeProvider;

    public RestoreJournalFactory(string root, TimeProvider? timeProvider = null)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("A journal root is required.", nameof(root));
        }
        // The root is resolved to a full path once, at construction, so a relative root is fixed
        // against the current directory at that moment.
        this.root = Path.GetFullPath(root);
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<IRestoreOperationJournal> OpenAsync(
        Guid operationId,
        CancellationToken cancellationToken)
    {
        // An empty identifier is rejected before any directory or file is touched.
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("A restore operation identifier cannot be empty.",
                nameof(operationId));
        }

        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(root);
        // The "N" format gives 32 hex digits without hyphens, so each operation id maps to exactly
        // one file name under the root.
        string path = Path.Combine(root, operationId.ToString("N") + ".jsonl");
        var journal = new RestoreOperationJournal(operationId, path, timeProvider);
        await journal.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return journal;
    }
}
