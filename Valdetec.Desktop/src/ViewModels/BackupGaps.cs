using Microsoft.Data.Sqlite;
using Valdetec.Cloud;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Which photos and videos of a backup's library have no original in the backup, and the name
/// iCloud keeps each under (ZCLOUDASSETGUID in the library's Photos.sqlite), so that the original
/// can be asked of iCloud. The backup is only read.
/// </summary>
internal static class BackupGaps
{
    private const string Domain = "CameraRollDomain";
    private const string LibraryPath = "Media/PhotoData/Photos.sqlite";

    /// <summary>The originals the backup lacks; null when it has no photo library.</summary>
    /// <param name="photos">The library to look over; null takes the session's own.</param>
    public static async Task<BackupGapsResult?> FindAsync(BackupSession session, IPhotosProvider? photos, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A provider passed in wins; otherwise the session's photo library is looked up, and
        // finding none means no result.
        photos ??= session.Categories.Find<IPhotosProvider>();
        if (photos is null)
        {
            return null;
        }

        IReadOnlyList<PhotoAsset> assets = await photos.ListAssetsAsync(PhotoScope.Library, cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<long, string> cloudNames = await ReadCloudNamesAsync(session, cancellationToken).ConfigureAwait(false);
        List<MissingOriginal> missing = [];
        int withoutName = 0;
        long inBackup = 0;
        foreach (PhotoAsset asset in assets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Assets with a Recovery are counted neither as missing nor as in the backup.
            if (asset.Recovery is not null)
            {
                continue;
            }

            // An asset counts as backed up only when it has an original path that the catalog
            // holds under the camera roll domain. An asset without a path is always reported
            // missing.
            if (asset.OriginalRelativePath is { } path
                && await session.Catalog.FindAsync(Domain, path, cancellationToken).ConfigureAwait(false) is not null)
            {
                inBackup++;
                continue;
            }

            // Asset ids match Z_PK rows. A missing asset with no iCloud name is still listed, with
            // a null name.
            string? name = cloudNames.GetValueOrDefault(asset.Id);
            if (name is null)
            {
                withoutName++;
            }

            missing.Add(new MissingOriginal(asset.Id, name, asset.FileName, asset.Taken, null, asset.Kind == AssetKind.Video));
        }

        return new BackupGapsResult(missing, withoutName, inBackup);
    }

    /// <summary>Each asset's iCloud name, by its row in the library; empty when the library records none.</summary>
    private static async Task<IReadOnlyDictionary<long, string>> ReadCloudNamesAsync(BackupSession session, CancellationToken cancellationToken)
    {
        Dictionary<long, string> names = [];
        if (await session.Catalog.FindAsync(Domain, LibraryPath, cancellationToken).ConfigureAwait(false) is not { } library)
        {
            return names;
        }

        // A fresh folder per call keeps concurrent lookups from overwriting each other's copy.
        string folder = Path.Combine(session.ScratchDirectory, "icloud-gaps", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        try
        {
            string copy = Path.Combine(folder, "Photos.sqlite");
            await CopyAsync(session, library, copy, cancellationToken).ConfigureAwait(false);
            // SQLite finds the write-ahead log beside the database, under its name plus "-wal".
            // Without it, changes not yet checkpointed into the main file would be missed.
            if (await session.Catalog.FindAsync(Domain, LibraryPath + "-wal", cancellationToken).ConfigureAwait(false) is { } wal)
            {
                await CopyAsync(session, wal, copy + "-wal", cancellationToken).ConfigureAwait(false);
            }

            // With pooling off, the file handles close on dispose, so the folder can be deleted
            // below.
            await using SqliteConnection connection = new($"Data Source={copy};Pooling=False");
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // The asset table was renamed once; the one this library has is used.
            foreach (string table in (string[])["ZASSET", "ZGENERICASSET"])
            {
                if (!await HasColumnAsync(connection, table, "ZCLOUDASSETGUID", cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText = $"SELECT Z_PK, ZCLOUDASSETGUID FROM {table} WHERE ZCLOUDASSETGUID IS NOT NULL AND ZCLOUDASSETGUID <> ''";
                await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    names[reader.GetInt64(0)] = reader.GetString(1);
                }

                // The first table that has the column is the only one read.
                break;
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }

        return names;
    }

    private static async Task<bool> HasColumnAsync(SqliteConnection connection, string table, string column, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$column", column);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0;
    }

    private static async Task CopyAsync(BackupSession session, BackupEntry entry, string path, CancellationToken cancellationToken)
    {
        await using Stream source = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        await using FileStream target = File.Create(path);
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    }
}
