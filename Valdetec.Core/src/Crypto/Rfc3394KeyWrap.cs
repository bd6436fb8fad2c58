using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Valdetec.Core.Crypto;

/// <summary>
/// AES key wrap as RFC 3394 defines it, with the default integrity value A6A6A6A6A6A6A6A6.
/// A wrap is 8 bytes longer than the key it holds.
/// </summary>
public static class Rfc3394KeyWrap
{
    private const ulong DefaultIv = 0xA6A6A6A6A6A6A6A6UL;

    /// <summary>
    /// Unwraps <paramref name="wrapped"/> into <paramref name="key"/>, which must be 8 bytes shorter.
    /// False when the lengths don't fit or the integrity check fails; <paramref name="key"/> is then zeroed.
    /// </summary>
    public static bool TryUnwrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> wrapped, Span<byte> key)
    {
        if (wrapped.Length < 24 || wrapped.Length % 8 != 0 || key.Length != wrapped.Length - 8)
            return false;

        var n = key.Length / 8;
        using var aes = Aes.Create();
        aes.Key = kek.ToArray();
        var a = BinaryPrimitives.ReadUInt64BigEndian(wrapped);
        wrapped[8..].CopyTo(key);
        Span<byte> block = stackalloc byte[16];
        try
        {
            for (var j = 5; j >= 0; j--)
            {
                for (var i = n; i >= 1; i--)
                {
                    var t = (ulong)(n * j + i);
                    BinaryPrimitives.WriteUInt64BigEndian(block, a ^ t);
                    key.Slice((i - 1) * 8, 8).CopyTo(block[8..]);
                    aes.DecryptEcb(block, block, PaddingMode.None);
                    a = BinaryPrimitives.ReadUInt64BigEndian(block);
                    block[8..].CopyTo(key.Slice((i - 1) * 8, 8));
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(block);
        }

        if (a == DefaultIv) return true;
        CryptographicOperations.ZeroMemory(key);
        return false;
    }

    /// <summary>
    /// Wraps <paramref name="key"/> into <paramref name="wrapped"/> and returns the number of bytes written
    /// (the key length plus 8).
    /// </summary>
    public static int Wrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> key, Span<byte> wrapped)
    {
        if (key.Length < 16 || key.Length % 8 != 0)
            throw new ArgumentException("The key must be at least 16 bytes, in 8-byte blocks.", nameof(key));
        if (wrapped.Length < key.Length + 8)
            throw new ArgumentException("The output buffer is too short.", nameof(wrapped));

        var n = key.Length / 8;
        using var aes = Aes.Create();
        aes.Key = kek.ToArray();
        var a = DefaultIv;
        var r = wrapped.Slice(8, key.Length);
        key.CopyTo(r);
        Span<byte> block = stackalloc byte[16];
        try
        {
            for (var j = 0; j <= 5; j++)
            {
                for (var i = 1; i <= n; i++)
                {
                    BinaryPrimitives.WriteUInt64BigEndian(block, a);
                    r.Slice((i - 1) * 8, 8).CopyTo(block[8..]);
                    aes.EncryptEcb(block, block, PaddingMode.None);
                    a = BinaryPrimitives.ReadUInt64BigEndian(block) ^ (ulong)(n * j + i);
                    block[8..].CopyTo(r.Slice((i - 1) * 8, 8));
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(block);
        }

        BinaryPrimitives.WriteUInt64BigEndian(wrapped, a);
        return key.Length + 8;
    }
}
