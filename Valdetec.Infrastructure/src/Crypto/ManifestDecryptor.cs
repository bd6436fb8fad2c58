using System.Buffers.Binary;
using System.Security.Cryptography;
using Valdetec.Core.Errors;

namespace Valdetec.Infrastructure.Crypto;

/// <summary>
/// Turns an encrypted backup's Manifest.db into a plain SQLite file: the whole file is AES-256 in
/// CBC mode with a zero IV and PKCS#7 padding, under the key that Manifest.plist's ManifestKey
/// unwraps to.
/// </summary>
public static class ManifestDecryptor
{
    private const int BufferSize = 1 << 20;

    /// <summary>Decrypts the file at <paramref name="sourcePath"/> to a new file at <paramref name="destinationPath"/>.</summary>
    public static async Task<ManifestDecryptionResult> DecryptAsync(
        string sourcePath,
        byte[] manifestKey,
        string destinationPath,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await DecryptAsync(source, manifestKey, destinationPath, Path.GetFileName(sourcePath), progress, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Decrypts <paramref name="source"/> to a new file; a wrong key or damaged file throws a <see cref="BackupCryptoException"/> and leaves no file behind.</summary>
    public static async Task<ManifestDecryptionResult> DecryptAsync(
        Stream source,
        byte[] manifestKey,
        string destinationPath,
        string name,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(manifestKey);
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);
        if (manifestKey.Length != 32)
        {
            throw new BackupCryptoException(BackupErrorCode.InvalidPassword, "The key for '" + name + "' is not 32 bytes.", name);
        }

        long written = 0;
        var header = new byte[100];
        var headerBytes = 0;
        try
        {
            await using (var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             BufferSize, FileOptions.Asynchronous))
            {
                using var aes = Aes.Create();
                aes.Key = manifestKey;
                using var decryptor = aes.CreateDecryptor(aes.Key, new byte[16]);
                await using var plain = new CryptoStream(source, decryptor, CryptoStreamMode.Read, leaveOpen: true);
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await plain.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    if (headerBytes < header.Length)
                    {
                        var take = Math.Min(read, header.Length - headerBytes);
                        buffer.AsSpan(0, take).CopyTo(header.AsSpan(headerBytes));
                        headerBytes += take;
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    written += read;
                    progress?.Report(written);
                }
            }

            if (headerBytes < 100 || !header.AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8))
            {
                throw new BackupCryptoException(BackupErrorCode.InvalidPassword,
                    "'" + name + "' did not decrypt to a database, so the key is wrong or the file is damaged.", name);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or BackupCryptoException or OperationCanceledException or IOException)
        {
            TryDelete(destinationPath);
            if (exception is CryptographicException)
            {
                throw new BackupCryptoException(BackupErrorCode.InvalidPassword,
                    "'" + name + "' could not be decrypted, so the key is wrong or the file is damaged.", name, exception);
            }

            throw;
        }

        // The page size is at offset 16, big-endian; the value 1 stands for 65536.
        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(16, 2));
        if (pageSize == 1)
        {
            pageSize = 65536;
        }

        return new ManifestDecryptionResult(destinationPath, written, pageSize, pageSize == 0 ? 0 : written / pageSize);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A partial file in a scratch folder is swept with the folder.
        }
    }
}

/// <summary>
/// Encrypts a plain Manifest.db the way a backup stores it, so the key in Manifest.plist opens it.
/// </summary>
public static class ManifestEncryptor
{
    public static async Task EncryptAsync(
        string plaintextPath,
        byte[] manifestKey,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(plaintextPath);
        ArgumentNullException.ThrowIfNull(manifestKey);
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);

        using var aes = Aes.Create();
        aes.Key = manifestKey;
        using var encryptor = aes.CreateEncryptor(aes.Key, new byte[16]);
        await using var source = new FileStream(plaintextPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            1 << 20, FileOptions.Asynchronous);
        await using var cipher = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
        await source.CopyToAsync(cipher, 1 << 20, cancellationToken).ConfigureAwait(false);
        await cipher.FlushFinalBlockAsync(cancellationToken).ConfigureAwait(false);
    }
}
