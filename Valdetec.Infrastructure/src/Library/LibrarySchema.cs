/*
 * Holds the SQLite DDL for the library catalog as a schema version number and two scripts. Every
 * statement uses IF NOT EXISTS, so the scripts can run again on an existing database without
 * error, but they never alter a table that already exists. Tables are WITHOUT ROWID and keyed by
 * text ids or hashes. Snapshots belong to devices, and tags, file rows and comparison summaries
 * reference snapshots with ON DELETE CASCADE, which SQLite applies only when the connection
 * enables foreign-key enforcement. File rows point at content objects by sha256.
 */
namespace Valdetec.Infrastructure.Library;

internal static class LibrarySchema
{
    /// <summary>
    /// Schema generation number for the catalog. Neither script writes it, and a table added with
    /// IF NOT EXISTS can appear without it changing.
    /// </summary>
    public const int Version = 6;

    /// <summary>
    /// Creates only the comparison_summaries table, with text identical to its copy in CreateSql.
    /// Whichever script runs first defines the table and the other is then skipped, so the two
    /// copies must stay the same. The composite key allows one summary per ordered pair of
    /// snapshots, so (a, b) and (b, a) are separate rows.
    /// </summary>
    public const string CreateComparisonSummariesSql = """
        CREATE TABLE IF NOT EXISTS comparison_summaries (
            left_snapshot_id TEXT NOT NULL REFERENCES snapshots(snapshot_id) ON DELETE CASCADE,
            right_snapshot_id TEXT NOT NULL REFERENCES snapshots(snapshot_id) ON DELETE CASCADE,
            added INTEGER NOT NULL,
            removed INTEGER NOT NULL,
            changed INTEGER NOT NULL,
            unchanged INTEGER NOT NULL,
            size_delta INTEGER NOT NULL,
            completed_at INTEGER NOT NULL,
            PRIMARY KEY(left_snapshot_id, right_snapshot_id)
        ) WITHOUT ROWID;
        """;

    /// <summary>
    /// Builds every catalog table and index in one multi-statement script, so it must be run as a
    /// batch. The snapshot indexes sort newest first, using snapshot_id as a tie-break so rows with
    /// equal created_at still have a stable order. The snapshots_trash index is partial: it covers
    /// only rows whose state is 6, ordered by purge_after. In objects, a CHECK rejects any update
    /// that would take reference_count below zero, and snapshot_files_object supports finding the
    /// file rows that still use a hash. Times and flags are stored as INTEGER.
    /// </summary>
    public const string CreateSql = """
        CREATE TABLE IF NOT EXISTS library_meta (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS devices (
            device_id TEXT PRIMARY KEY,
            display_name TEXT NOT NULL,
            updated_at INTEGER NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS snapshots (
            snapshot_id TEXT PRIMARY KEY,
            device_id TEXT NOT NULL REFERENCES devices(device_id),
            device_name TEXT NOT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            state INTEGER NOT NULL,
            integrity INTEGER NOT NULL,
            parent_id TEXT,
            repaired_from_id TEXT,
            source_location TEXT NOT NULL,
            transport INTEGER NOT NULL,
            is_encrypted INTEGER NOT NULL,
            file_count INTEGER NOT NULL,
            total_bytes INTEGER NOT NULL,
            trashed_at INTEGER,
            purge_after INTEGER
        ) WITHOUT ROWID;

        CREATE INDEX IF NOT EXISTS snapshots_device_created
            ON snapshots(device_id, created_at DESC, snapshot_id DESC);
        CREATE INDEX IF NOT EXISTS snapshots_created
            ON snapshots(created_at DESC, snapshot_id DESC);
        CREATE INDEX IF NOT EXISTS snapshots_trash
            ON snapshots(purge_after) WHERE state = 6;

        CREATE TABLE IF NOT EXISTS snapshot_tags (
            snapshot_id TEXT NOT NULL REFERENCES snapshots(snapshot_id) ON DELETE CASCADE,
            tag TEXT NOT NULL,
            PRIMARY KEY(snapshot_id, tag)
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS objects (
            sha256 TEXT PRIMARY KEY,
            length INTEGER NOT NULL,
            reference_count INTEGER NOT NULL CHECK(reference_count >= 0),
            created_at INTEGER NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS snapshot_files (
            snapshot_id TEXT NOT NULL REFERENCES snapshots(snapshot_id) ON DELETE CASCADE,
            domain TEXT NOT NULL,
            relative_path TEXT NOT NULL,
            sha256 TEXT NOT NULL REFERENCES objects(sha256),
            length INTEGER NOT NULL,
            modified_at INTEGER,
            PRIMARY KEY(snapshot_id, domain, relative_path)
        ) WITHOUT ROWID;

        CREATE INDEX IF NOT EXISTS snapshot_files_object ON snapshot_files(sha256);

        -- Object files whose last reference was purged from Trash. The catalog commit and the
        -- file deletions cannot share one transaction, so the hashes are queued in the commit and
        -- the files deleted afterwards; a crash in between leaves the queue for the next run.
        -- Additive (no version bump): an older build ignores the table and simply never drains it.
        CREATE TABLE IF NOT EXISTS pending_object_deletes (
            sha256 TEXT PRIMARY KEY,
            length INTEGER NOT NULL,
            queued_at INTEGER NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS comparison_summaries (
            left_snapshot_id TEXT NOT NULL REFERENCES snapshots(snapshot_id) ON DELETE CASCADE,
            right_snapshot_id TEXT NOT NULL REFERENCES snapshots(snapshot_id) ON DELETE CASCADE,
            added INTEGER NOT NULL,
            removed INTEGER NOT NULL,
            changed INTEGER NOT NULL,
            unchanged INTEGER NOT NULL,
            size_delta INTEGER NOT NULL,
            completed_at INTEGER NOT NULL,
            PRIMARY KEY(left_snapshot_id, right_snapshot_id)
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS writer_leases (
            resource_kind TEXT NOT NULL,
            resource_id TEXT NOT NULL,
            owner_id TEXT NOT NULL,
            expires_at INTEGER NOT NULL,
            PRIMARY KEY(resource_kind, resource_id)
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS schedules (
            schedule_id TEXT PRIMARY KEY,
            device_id TEXT NOT NULL,
            enabled INTEGER NOT NULL,
            frequency INTEGER NOT NULL,
            local_time TEXT NOT NULL,
            days TEXT NOT NULL,
            day_of_month INTEGER,
            allow_wifi INTEGER NOT NULL,
            last_run INTEGER,
            pending_since INTEGER,
            created_at INTEGER NOT NULL,
            last_attempt_at INTEGER,
            last_attempt_state INTEGER,
            last_attempt_detail TEXT,
            keep_newest INTEGER
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS operations (
            operation_id TEXT PRIMARY KEY,
            snapshot_id TEXT,
            kind TEXT NOT NULL,
            state TEXT NOT NULL,
            started_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            journal_path TEXT
        ) WITHOUT ROWID;

        CREATE TABLE IF NOT EXISTS archives (
            archive_id TEXT PRIMARY KEY,
            snapshot_id TEXT NOT NULL,
            path TEXT NOT NULL,
            format_version INTEGER NOT NULL,
            created_at INTEGER NOT NULL,
            sha256 TEXT NOT NULL
        ) WITHOUT ROWID;
        """;
}
