using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>Saves a snapshot as one archive file and adds an archive back to the library.</summary>
public interface IArchiveService
{
    Task<ArchiveResult> ExportAsync(SnapshotId id, Stream destination, ArchiveExportOptions options, CancellationToken cancellationToken);

    Task<SnapshotFinalizationResult> ImportAsync(string archivePath, ReadOnlyMemory<char> password, CancellationToken cancellationToken);
}

/// <summary>
/// An archive is a zip of snapshot.json (the snapshot and its list of files) and objects/&lt;sha256&gt;
/// for each stored file. An encrypted archive is that zip sealed in chunks with AES-GCM under a
/// key derived from the password.
/// </summary>
public sealed class ValdetecArchiveService(IBackupLibrary library, IObjectStore objects, string scratch) : IArchiveService
{
    private const string ManifestEntry = "snapshot.json";
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes per sealed chunk.
    /// </summary>
    private const int ChunkBytes = 1 << 20;
    /// <summary>
    /// The count is not written into the archive, so changing it stops older encrypted archives
    /// from opening.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// Import tells sealed archives from plain zips by these leading bytes alone.
    /// </summary>
    private static readonly byte[] EncryptedMagic = "VALDETEC-ARCHIVE-GCM1"u8.ToArray();

    public async Task<ArchiveResult> ExportAsync(SnapshotId id, Stream destination, ArchiveExportOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(options);
        var snapshot = await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The snapshot is no longer in the library.");
        var files = new List<SnapshotObjectReference>();
        await foreach (var file in library.EnumerateFilesAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            files.Add(file);
        }

        var manifest = JsonSerializer.SerializeToUtf8Bytes(new ArchiveManifest(snapshot.DeviceId, snapshot.DeviceName, snapshot.CreatedAt,
            snapshot.SourceLocation, (int)snapshot.Transport, snapshot.IsEncrypted, snapshot.Tags.ToArray(),
            files.Select(file => new ArchiveFile(file.Domain, file.RelativePath, file.Sha256, file.Length, file.ModifiedAt)).ToArray()));

        Directory.CreateDirectory(scratch);
        var zipPath = Path.Combine(scratch, "archive-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // The zip is staged in scratch so it is complete, with its central directory, before
            // being sealed or copied; leaveOpen keeps the file for reading back.
            await using (var zipFile = new FileStream(zipPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Create, leaveOpen: true))
                {
                    await using (var entry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open())
                    {
                        await entry.WriteAsync(manifest, cancellationToken).ConfigureAwait(false);
                    }

                    // Content shared by several files is stored once, under its hash.
                    foreach (var sha in files.Select(file => file.Sha256).Distinct(StringComparer.Ordinal))
                    {
                        await using var source = await objects.OpenReadAsync(sha, cancellationToken).ConfigureAwait(false);
                        await using var entry = zip.CreateEntry("objects/" + sha, CompressionLevel.Fastest).Open();
                        await source.CopyToAsync(entry, 1 << 20, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Rewinding only after the ZipArchive is disposed, which is when the zip is
                // finished.
                zipFile.Position = 0;
                if (options.Encrypt)
                {
                    await SealAsync(zipFile, destination, options.Password, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await zipFile.CopyToAsync(destination, 1 << 20, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            File.Delete(zipPath);
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // The path is empty when the destination is not a file stream.
        return new ArchiveResult((destination as FileStream)?.Name ?? string.Empty, id, files.Count, files.Sum(file => file.Length),
            Convert.ToHexStringLower(SHA256.HashData(manifest)));
    }

    public async Task<SnapshotFinalizationResult> ImportAsync(string archivePath, ReadOnlyMemory<char> password, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(archivePath);
        Directory.CreateDirectory(scratch);
        var zipPath = Path.Combine(scratch, "import-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // The count is the archive's size on disk, sealed or not.
            long bytesRead = new FileInfo(archivePath).Length;
            await using (var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous))
            await using (var output = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                var head = new byte[EncryptedMagic.Length];
                // A file shorter than the magic is handled as a plain zip.
                var read = await input.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
                input.Position = 0;
                if (read == head.Length && head.AsSpan().SequenceEqual(EncryptedMagic))
                {
                    await OpenSealedAsync(input, output, password, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await input.CopyToAsync(output, 1 << 20, cancellationToken).ConfigureAwait(false);
                }
            }

            using var zip = ZipFile.OpenRead(zipPath);
            var manifestEntry = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("This file is not a Valdetec archive.");
            ArchiveManifest manifest;
            await using (var manifestStream = manifestEntry.Open())
            {
                manifest = await JsonSerializer.DeserializeAsync<ArchiveManifest>(manifestStream, cancellationToken: cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The archive's list of files is empty.");
            }

            long newBytes = 0, reusedBytes = 0;
            // Objects are stored before the snapshot is registered, so a failure partway leaves
            // the earlier ones in the store.
            foreach (var sha in manifest.Files.Select(file => file.Sha256).Distinct(StringComparer.Ordinal))
            {
                var entry = zip.GetEntry("objects/" + sha) ?? throw new InvalidDataException("The archive lacks a file it lists.");
                await using var stream = entry.Open();
                var stored = await objects.PutAsync(stream, cancellationToken).ConfigureAwait(false);
                // The store hashes what it receives; a mismatch fails the import even though the
                // content was already put.
                if (!string.Equals(stored.Sha256, sha, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("A file in the archive does not match its recorded checksum.");
                }

                if (stored.AlreadyExisted)
                {
                    reusedBytes += stored.Length;
                }
                else
                {
                    newBytes += stored.Length;
                }
            }

            // Every import gets a new id, so importing one archive twice yields two snapshots.
            var id = SnapshotId.New();
            await library.RegisterSnapshotAsync(
                new SnapshotRegistration(id, manifest.DeviceId, manifest.DeviceName, manifest.CreatedAt, SnapshotState.Managed,
                    new SnapshotLineage(null, null), manifest.SourceLocation, (DeviceTransport)manifest.Transport, manifest.IsEncrypted,
                    [.. manifest.Tags.Where(tag => tag != "imported"), "imported"]),
                References(manifest.Files), cancellationToken).ConfigureAwait(false);
            var snapshot = await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The imported snapshot was not recorded.");
            return new SnapshotFinalizationResult(snapshot, bytesRead, newBytes, reusedBytes);
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>The magic, a salt, then chunks of length, nonce, tag and ciphertext; the last chunk is marked in its nonce's first byte.</summary>
    private static async Task SealAsync(Stream plain, Stream destination, ReadOnlyMemory<char> password, CancellationToken cancellationToken)
    {
        if (password.IsEmpty)
        {
            throw new InvalidOperationException("An encrypted archive needs a password.");
        }

        // A fresh 16-byte salt per archive gives a different key even for a repeated password.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = DeriveKey(password, salt);
        try
        {
            await destination.WriteAsync(EncryptedMagic, cancellationToken).ConfigureAwait(false);
            await destination.WriteAsync(salt, cancellationToken).ConfigureAwait(false);
            using var aes = new AesGcm(key, 16);
            var buffer = new byte[ChunkBytes];
            var cipher = new byte[ChunkBytes];
            // 32 bytes: a 4-byte length, a 12-byte nonce and a 16-byte tag.
            var header = new byte[4 + 12 + 16];
            long index = 0;
            while (true)
            {
                var read = await plain.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
                // A short read ends the stream, so a zip whose size is an exact multiple of the
                // chunk size ends with an empty chunk: 2 MiB seals as 1 MiB, 1 MiB, 0.
                var last = read < buffer.Length;
                BinaryPrimitives.WriteInt32LittleEndian(header, read);
                var nonce = header.AsSpan(4, 12);
                nonce.Clear();
                nonce[0] = (byte)(last ? 1 : 0);
                // Nonce bytes 4 to 11 hold the chunk index, so no nonce repeats under one key, and
                // bytes 1 to 3 stay zero.
                BinaryPrimitives.WriteInt64LittleEndian(nonce[4..], index++);
                // The tag covers the nonce and, as associated data, the salt, so reordered,
                // relabelled or transplanted chunks fail to decrypt.
                aes.Encrypt(nonce, buffer.AsSpan(0, read), cipher.AsSpan(0, read), header.AsSpan(16, 16), salt);
                await destination.WriteAsync(header, cancellationToken).ConfigureAwait(false);
                await destination.WriteAsync(cipher.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                if (last)
                {
                    break;
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Opens a sealed archive; a wrong password fails the first chunk's check.</summary>
    private static async Task OpenSealedAsync(Stream input, Stream output, ReadOnlyMemory<char> password, CancellationToken cancellationToken)
    {
        input.Position = EncryptedMagic.Length;
        var salt = new byte[16];
        await input.ReadExactlyAsync(salt, cancellationToken).ConfigureAwait(false);
        var key = DeriveKey(password, salt);
        try
        {
            using var aes = new AesGcm(key, 16);
            var header = new byte[4 + 12 + 16];
            var cipher = new byte[ChunkBytes];
            var plain = new byte[ChunkBytes];
            long index = 0;
            while (true)
            {
                await input.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                // Offset 8 is the nonce's index field; a wrong index or a length beyond one chunk
                // is rejected before decrypting.
                if (length < 0 || length > ChunkBytes || BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(8, 8)) != index++)
                {
                    throw new InvalidDataException("The archive is damaged.");
                }

                await input.ReadExactlyAsync(cipher.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                try
                {
                    aes.Decrypt(header.AsSpan(4, 12), cipher.AsSpan(0, length), header.AsSpan(16, 16), plain.AsSpan(0, length), salt);
                }
                catch (AuthenticationTagMismatchException exception)
                {
                    // The index was already advanced, so 1 means the first chunk, where a wrong
                    // key shows up first.
                    throw new InvalidDataException(index == 1 ? "The password is wrong." : "The archive is damaged.", exception);
                }

                await output.WriteAsync(plain.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                // The last-chunk flag is trusted only because the tag check above covered it; an
                // archive cut short ends in a read failure instead.
                if (header[4] == 1)
                {
                    break;
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] DeriveKey(ReadOnlyMemory<char> password, byte[] salt)
    {
        var bytes = Encoding.UTF8.GetBytes(password.ToArray());
        try
        {
            // 32 bytes gives an AES-256 key.
            return Rfc2898DeriveBytes.Pbkdf2(bytes, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static async IAsyncEnumerable<SnapshotObjectReference> References(IEnumerable<ArchiveFile> files)
    {
        foreach (var file in files)
        {
            yield return new SnapshotObjectReference(file.Domain, file.RelativePath, file.Sha256, file.Length, file.ModifiedAt);
        }

        // This await only makes the method an async iterator; it does no asynchronous work.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private sealed record ArchiveManifest(string DeviceId, string DeviceName, DateTimeOffset CreatedAt, string SourceLocation,
        int Transport, bool IsEncrypted, string[] Tags, ArchiveFile[] Files);

    private sealed record ArchiveFile(string Domain, string RelativePath, string Sha256, long Length, DateTimeOffset? ModifiedAt);
}
