using System.Text;

namespace Valdetec.Infrastructure.Index;

/// <summary>
/// The on-disk contract the indexer writes and the reader trusts. Kept apart from either side
/// so the two cannot drift onto different column meanings.
///
/// <para>The schema exists because walking 60,000 rows in memory on launch is several seconds of
/// startup for something that barely changes between launches. It is a derived artefact: always
/// rebuildable from the backup, never the source of truth. Any disagreement about whether the
/// index is usable is resolved in favour of rebuilding it, which costs time rather than accuracy.</para>
/// </summary>
internal static class IndexSchema
{
    /// <summary>
    /// Bump on any change to the tables or their meaning. A mismatch makes an old index unusable
    /// and triggers a rebuild, rather than a migration: the data is cheap to regenerate and there
    /// is no state in it worth preserving.
    /// </summary>
    public const int Version = 2;

    /// <summary>
    /// Keys of the meta table. Its value column is TEXT NOT NULL, so counts and the version are
    /// written as text and parsed on read. Renaming a key changes the on-disk contract just as a
    /// column change does, so it calls for a Version bump.
    /// </summary>
    public const string MetaSchemaVersion = "schema_version";
    public const string MetaComplete = "complete";
    public const string MetaFingerprint = "fingerprint";
    public const string MetaBuiltAt = "built_at";
    public const string MetaFileCount = "file_count";
    public const string MetaDirectoryCount = "dir_count";
    public const string MetaTotalBytes = "total_bytes";
    public const string MetaDomainCount = "domain_count";
    public const string MetaMalformedRecords = "malformed_records";

    /// <summary>
    /// One row per node. Entries, domains and directories share a table because the browser is a
    /// single tree and two near-identical tables would force every recursive query to be written twice.
    /// </summary>
    public const string CreateSql = """
        CREATE TABLE meta (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE domains (
            id           INTEGER PRIMARY KEY,
            name         TEXT NOT NULL UNIQUE,
            category     INTEGER NOT NULL,
            identifier   TEXT,
            display_name TEXT NOT NULL
        );

        CREATE TABLE nodes (
            id          INTEGER PRIMARY KEY,
            parent_id   INTEGER NOT NULL,
            domain_id   INTEGER,
            name        TEXT NOT NULL,
            name_fold   TEXT NOT NULL,
            rel_path    TEXT NOT NULL,
            node_kind   INTEGER NOT NULL,
            flags       INTEGER NOT NULL,
            file_id     TEXT,
            size        INTEGER NOT NULL,
            mtime       INTEGER,
            mode        INTEGER NOT NULL,
            uid         INTEGER NOT NULL,
            gid         INTEGER NOT NULL,
            prot_class  INTEGER NOT NULL,
            has_key     INTEGER NOT NULL,
            child_count INTEGER NOT NULL,
            file_count  INTEGER NOT NULL,

            -- 0 for containers, 1 for leaves. Folders-first ordering is the default listing, and
            -- a stored column lets SQLite satisfy it from an index instead of sorting 60,000 rows
            -- into a temporary b-tree on every click.
            sort_group  INTEGER NOT NULL
        );
        """;

    /// <summary>
    /// Created after the data is loaded. Index creation dominates the build, and building a
    /// btree over rows already in the right order is much cheaper than maintaining it during inserts.
    /// </summary>
    public const string CreateIndexesSql = """
        CREATE UNIQUE INDEX nodes_parent_name ON nodes (parent_id, name);
        CREATE INDEX nodes_parent_sort ON nodes (parent_id, sort_group, name_fold);
        CREATE INDEX nodes_file_id ON nodes (file_id) WHERE file_id IS NOT NULL;
        CREATE INDEX nodes_domain_path ON nodes (domain_id, rel_path);
        """;

    /// <summary>
    /// Mirrors <see cref="NameFolding.Fold"/>, which the store compares against. NFKC before
    /// lowering matters for the same reason it does there: matching how the filesystem spells a
    /// composed character, not merely a visually identical one.
    /// </summary>
    public static string Fold(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            // Checking first avoids building a new string when a name is already in NFKC, which is
            // the common case. Both calls throw ArgumentException on invalid UTF-16 such as a lone
            // surrogate.
            if (!text.IsNormalized(NormalizationForm.FormKC))
            {
                text = text.Normalize(NormalizationForm.FormKC);
            }
        }
        catch (ArgumentException)
        {
            // Lone surrogates in a malformed name. They still have to be foldable or they would
            // sort and search unpredictably.
        }

        // If normalization threw, this is reached with the unnormalized text, so a malformed name
        // is still lowercased. The invariant culture keeps the fold the same on every machine. For
        // example, fullwidth "ＦＩＬＥ" becomes "FILE" under NFKC and then "file", matching a plain
        // "file".
        return text.ToLowerInvariant();
    }
}
