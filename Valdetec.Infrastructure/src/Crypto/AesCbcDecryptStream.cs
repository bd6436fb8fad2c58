using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Crypto;

/// <summary>
/// Reads a backup file stored encrypted: AES-256 in CBC mode with a zero IV and PKCS#7 padding,
/// under the file's own key. The plain bytes end at the length the manifest records, when one is given.
/// </summary>
internal sealed class AesCbcDecryptStream : Stream
{
    private readonly Aes _aes;
    private readonly CryptoStream _plain;
    private readonly long _length;
    private long _position;

    public AesCbcDecryptStream(Stream cipher, ReadOnlySpan<byte> key, long plaintextLength)
    {
        ArgumentNullException.ThrowIfNull(cipher);
        _aes = Aes.Create();
        _aes.Key = key.ToArray();
        _plain = new CryptoStream(cipher, _aes.CreateDecryptor(_aes.Key, new byte[16]), CryptoStreamMode.Read, leaveOpen: false);
        _length = plaintextLength;
    }

    /// <summary>
    /// The plain length of <paramref name="cipher"/>, read from its last block's padding, or -1
    /// when that padding is not valid PKCS#7 (a wrong key or a damaged file).
    /// </summary>
    public static long MeasurePlaintextLength(Stream cipher, ReadOnlySpan<byte> key)
    {
        ArgumentNullException.ThrowIfNull(cipher);
        var length = cipher.Length;
        if (length == 0 || length % 16 != 0)
        {
            return -1;
        }

        // The last block decrypts with the block before it as its IV, or the zero IV when it is the only one.
        Span<byte> tail = stackalloc byte[32];
        var start = Math.Max(0, length - 32);
        cipher.Seek(start, SeekOrigin.Begin);
        var read = tail[..(int)(length - start)];
        cipher.ReadExactly(read);
        var iv = read.Length == 32 ? read[..16].ToArray() : new byte[16];
        using var aes = Aes.Create();
        aes.Key = key.ToArray();
        var plain = aes.DecryptCbc(read[^16..], iv, PaddingMode.None);
        int pad = plain[^1];
        if (pad is < 1 or > 16 || plain.AsSpan(16 - pad).ContainsAnyExcept((byte)pad))
        {
            return -1;
        }

        return length - pad;
    }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => _length >= 0 ? _length : throw new NotSupportedException();

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var read = _plain.Read(Limit(buffer.Length) is var take && take < buffer.Length ? buffer[..take] : buffer);
        _position += read;
        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var read = await _plain.ReadAsync(buffer[..Limit(buffer.Length)], cancellationToken).ConfigureAwait(false);
        _position += read;
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _plain.Dispose();
            _aes.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>How much of a read of <paramref name="wanted"/> bytes stays within the recorded length.</summary>
    private int Limit(int wanted) => _length < 0 ? wanted : (int)Math.Min(wanted, Math.Max(0, _length - _position));
}
