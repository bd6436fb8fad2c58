using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Enumeration;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Keybag;
using Valdetec.Core.Manifest;

namespace Valdetec.Infrastructure.Files;

/// <summary><see cref="IBackupFileSystem"/> over a local Finder/iTunes backup directory. The blob layout -- a flat root of file-named
/// blobs or two-hex-character shard subdirectories -- is decided at construction rather than probed per call.</summary>
public sealed partial class BackupFileSystem : IBackupFileSystem
    {
        private const int AesBlock = 16;

        private readonly string _backupRoot;
        private readonly IManifestDatabase _manifest;
        private readonly UnlockedKeybag? _keys;

        // True when blobs sit directly at the root, named with the file id; false when they sit in two-hex-shard subdirectories.
        private readonly bool _legacyFlatLayout;

        public BackupFileSystem(string backupRoot, IManifestDatabase manifest, UnlockedKeybag? keys, bool legacyFlatLayout = false)
        {
            ArgumentException.ThrowIfNullOrEmpty(backupRoot);
            ArgumentNullException.ThrowIfNull(manifest);
            // Resolved once so every blob path is absolute, whatever the working directory is
            // later.
            _backupRoot = Path.GetFullPath(backupRoot);
            _manifest = manifest;
            _keys = keys;
            _legacyFlatLayout = legacyFlatLayout;
        }

        /// <summary>Whether blobs were stored encrypted -- i.e. whether this view was built with class keys.</summary>
        public bool IsEncrypted => _keys is not null;

        /// <summary>The root directory of the backup this view reads.</summary>
        public string BackupRoot => _backupRoot;

        /// <inheritdoc/>
        public Task<Stream> OpenReadAsync(BackupEntry entry, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(entry);
            if (entry.Kind != NodeKind.File)
                throw new BackupFormatException(BackupErrorCode.InvalidBackup, $"Only files have content; this entry is a {entry.Kind}.", entry.FileId?.Hex);
            // The kind is checked first, so a non-file entry is rejected even when it has no file
            // id.
            return OpenReadAsync(entry.FileId ?? throw new BackupFormatException(BackupErrorCode.ManifestCorrupt, "The entry has no file identifier."), cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<Stream> OpenReadAsync(FileId id, CancellationToken cancellationToken)
        {
            // Both an invalid id and an id absent from the manifest end up here as
            // EntryUnreadable.
            var record = await ReadRecordAsync(id, cancellationToken).ConfigureAwait(false)
                         ?? throw new BackupIoException(BackupErrorCode.EntryUnreadable, "The file is not in the backup's manifest.", id.Hex);
            return Open(id, record);
        }

        /// <summary>The resident location of a blob under this backup's layout, whether or not the file is present: directly at the root,
        /// named with the file id, for a flat backup, else in the id's shard subdirectory. Throws for an invalid id.</summary>
        public string? GetBlobPath(FileId id)
        {
            if (!id.IsValid)
                throw new BackupFormatException(BackupErrorCode.ManifestCorrupt, "A blob path requires a valid file identifier.");
            return _legacyFlatLayout ? Path.Join(_backupRoot, id.Hex) : Path.Join(_backupRoot, id.Shard, id.Hex);
        }

        /// <summary>Reports one manifest entry's classification straight from its resident blob, without opening a read stream.</summary>
        public async Task<BlobStatus> GetBlobStatusAsync(FileId id, CancellationToken cancellationToken)
        {
            // An invalid id yields a null record here, so it reports NotInManifest instead of
            // throwing. That also keeps the GetBlobPath call below from ever seeing an invalid id.
            var record = await ReadRecordAsync(id, cancellationToken).ConfigureAwait(false);
            if (record is null)
                return new BlobStatus(BlobHealth.NotInManifest, BlobLength: 0, ExpectedSize: 0);
            var recorded = Math.Max(0, record.Size);
            // Negative recorded sizes are clamped to zero above. An empty file is reported
            // resident without touching the disk.
            if (recorded == 0)
                return new BlobStatus(BlobHealth.Resident, BlobLength: 0, ExpectedSize: 0);  // zero bytes carry no envelope
            if (GetBlobPath(id) is not { } path || new FileInfo(path) is not { Exists: true } info)
                return new BlobStatus(BlobHealth.Missing, BlobLength: 0, ExpectedSize: recorded);
            var stored = IsStoredEncrypted(record);
            // The null-forgiving operator holds because a record counts as stored encrypted only
            // when class keys exist. A plain blob always counts as having its key.
            var keyAvailable = !stored || record.HasKey && _keys!.AvailableClasses.Contains(ReadClassId(record));
            return new BlobStatus(BlobHealthRules.Classify(recorded, info.Length, stored, keyAvailable), info.Length, recorded);
        }

        /// <summary>Opens a blob for reading: as it is when stored plain, else through its unwrapped file key.</summary>
        private Stream Open(FileId id, MbFileRecord record)
        {
            var path = GetBlobPath(id)!;
            FileStream blob;
            try
            {
                blob = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                throw new BackupIoException(BackupErrorCode.EntryUnreadable, "The file is listed in the backup but missing from its folder.", id.Hex, exception);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new BackupIoException(BackupErrorCode.IoError, "The file could not be read from the backup folder.", id.Hex, exception);
            }

            if (!IsStoredEncrypted(record))
                return blob;

            Span<byte> key = stackalloc byte[32];
            try
            {
                if (!record.HasKey || !_keys!.TryUnwrapItemKey(record.WrappedKey.Span, key, out _, out _))
                {
                    blob.Dispose();
                    throw new BackupCryptoException(BackupErrorCode.EncryptedItem, "The file's key can't be unwrapped with this backup's keys.", id.Hex);
                }

                return new Crypto.AesCbcDecryptStream(blob, key, Math.Max(0, record.Size));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
        }

        private async Task<MbFileRecord?> ReadRecordAsync(FileId id, CancellationToken cancellationToken)
        {
            if (!id.IsValid)
                return null;
            var row = await _manifest.FindAsync(id, cancellationToken).ConfigureAwait(false);
            // A pre-parsed record is preferred. An empty raw record is treated the same as an
            // absent row.
            return row is null ? null : row.ParsedRecord ?? (row.Record.Length == 0 ? null : MbFileRecordReader.Read(row.Record));
        }

        /// <summary>Whether this record's blob is stored in its encrypted form.</summary>
        private bool IsStoredEncrypted(MbFileRecord record)
            => _keys is not null && !BlobHealthRules.IsStoredPlain(_legacyFlatLayout, record.WrappedKey.Length);

        /// <summary>
        /// The protection class is read from the first four bytes of the wrapped key,
        /// little-endian. A record without a key gets class 0.
        /// </summary>
        private static uint ReadClassId(MbFileRecord record)
            => record.HasKey ? BinaryPrimitives.ReadUInt32LittleEndian(record.WrappedKey.Span[..4]) : 0;

        public override string ToString() => $"BackupFileSystem({(IsEncrypted ? "encrypted" : "plain")})";
    }
