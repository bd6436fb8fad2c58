using System.Buffers.Binary;
using Valdetec.Core.Crypto;

namespace Valdetec.Core.Keybag;

/// <summary>What <see cref="KeybagRekey.Rekey"/> produced.</summary>
public abstract record KeybagRekeyResult
{
    /// <summary>
    /// The private constructor keeps the result set closed to the nested records, so a switch over
    /// them covers every case.
    /// </summary>
    private KeybagRekeyResult() { }

    /// <summary>The keybag was re-wrapped; this is its serialized form under the new password.</summary>
    public sealed record Success(byte[] Keybag) : KeybagRekeyResult;

    /// <summary>The current password did not open the keybag — nothing was re-wrapped.</summary>
    public sealed record WrongPassword : KeybagRekeyResult
    {
        /// <summary>The current password did not open any protection class.</summary>
        public static WrongPassword Instance { get; } = new();
    }

    /// <summary>
    /// The keybag holds no password-wrapped class keys, so there is nothing to rotate.
    /// </summary>
    public sealed record NothingToRekey : KeybagRekeyResult
    {
        /// <summary>The keybag has no password-wrapped classes.</summary>
        public static NothingToRekey Instance { get; } = new();
    }
}

/// <summary>
/// Re-wraps the class keys of our own keybag under a different password.
/// </summary>
public static class KeybagRekey
{
    /// <summary>
    /// Each TLV record is a 4-byte tag followed by a 4-byte big-endian value length.
    /// </summary>
    private const int RecordHeader = 8;

    /// <summary>
    /// Re-wraps <paramref name="keybagTlv"/>'s class keys under
    /// <paramref name="newPasscodeKey"/>, rotating the salts to fresh random values.
    /// </summary>
    /// <remarks>
    /// Passwords arrive as their UTF-8 encoding. Both output buffers are
    /// password-equivalent: the caller zero-fills <paramref name="currentPasscodeKey"/>
    /// and <paramref name="newPasscodeKey"/>.
    /// </remarks>
    public static KeybagRekeyResult Rekey(
        ReadOnlyMemory<byte> keybagTlv,
        ReadOnlySpan<byte> currentPasswordUtf8,
        ReadOnlySpan<byte> newPasswordUtf8,
        Span<byte> currentPasscodeKey,
        Span<byte> newPasscodeKey,
        Action<byte[]>? fillRandom = null)
    {
        if (newPasswordUtf8.IsEmpty)
            throw new ArgumentException("The new password must not be empty.", nameof(newPasswordUtf8));
        // Both buffers receive derived keys in place and must be exactly the passcode key length,
        // 32 bytes.
        if (currentPasscodeKey.Length != KeybagUnlocker.PasscodeKeyLength || newPasscodeKey.Length != KeybagUnlocker.PasscodeKeyLength)
            throw new ArgumentException($"The passcode key buffers must be {KeybagUnlocker.PasscodeKeyLength} bytes.");

        var old = Keybag.Parse(keybagTlv);
        KeybagUnlocker.DerivePasscodeKey(old, currentPasswordUtf8, currentPasscodeKey);

        IReadOnlySet<uint> availableClasses, deviceBoundClasses;
        switch (KeybagUnlocker.UnlockWithPasscodeKey(old, currentPasscodeKey))
        {
            case UnlockResult.Success succeeded:
                // Only the class sets are kept. The class keys are not needed here, because Rewrap
                // unwraps each one again with the passcode key.
                using (var keys = succeeded.Keys)
                {
                    availableClasses = succeeded.Keys.AvailableClasses;
                    deviceBoundClasses = succeeded.Keys.DeviceBoundClasses;
                }
                break;
            case UnlockResult.NothingToUnlock:
                return KeybagRekeyResult.NothingToRekey.Instance;
            default:
                return KeybagRekeyResult.WrongPassword.Instance;
        }

        // A caller-supplied filler replaces the system CSPRNG, for example to get fixed salts.
        fillRandom ??= static bytes => System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        // The new salt keeps the old length, so Replace's length check holds and the TLV layout
        // does not shift.
        var salt = new byte[old.Salt.Length];
        fillRandom(salt);
        // A double-protection salt is regenerated only if the keybag already had one. Iteration
        // counts carry over unchanged.
        var dpSalt = old.DoubleProtectionSalt is { } dp ? new byte[dp.Length] : null;
        if (dpSalt is not null)
            fillRandom(dpSalt);

        // The copy carries the new salts, so the new passcode key is derived from exactly what
        // will be written.
        var newKeys = old with { Salt = salt, DoubleProtectionSalt = dpSalt };
        KeybagUnlocker.DerivePasscodeKey(newKeys, newPasswordUtf8, newPasscodeKey);
        // The copy is edited in place, so the caller's buffer is never modified.
        var keybagTlvBytes = keybagTlv.ToArray();

        // Set these before round-tripping so the keybag that is returned carries the
        // password it will open with. Scanning the TLV record by record keeps the
        // section layout untouched.
        var span = keybagTlvBytes.AsSpan();
        // The first UUID belongs to the keybag header. Each later UUID starts the next class, so
        // index 0 is the first class in old.Classes.
        var currentClass = -1;
        var inHeader = false;
        for (int offset = 0; offset < span.Length;)
        {
            var tag = span.Slice(offset, 4);
            // The checked cast throws on lengths above int.MaxValue. Slice throws if a value runs
            // past the end of the buffer.
            var valueLength = checked((int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset + 4, 4)));
            var value = span.Slice(offset + RecordHeader, valueLength);
            offset += RecordHeader + valueLength;

            if (tag.SequenceEqual("UUID"u8))
            {
                if (inHeader) currentClass++;
                inHeader = true;
            }
            else if (tag.SequenceEqual("SALT"u8))
            {
                Replace(value, salt, "SALT");
            }
            else if (tag.SequenceEqual("DPSL"u8) && dpSalt is not null)
            {
                Replace(value, dpSalt, "DPSL");
            }
            else if (
                tag.SequenceEqual("WPKY"u8)
                && currentClass >= 0
                && old.Classes[currentClass].Wrap.HasFlag(ClassWrap.PasscodeKey))
            {
                // Only passcode-wrapped classes are re-wrapped. Every other WPKY stays
                // byte-for-byte.
                Rewrap(value, currentPasscodeKey, newPasscodeKey);
            }
        }

        // The verification is a fresh unwrap of the re-serialized keybag.
        var rekeyed = Keybag.Parse(keybagTlvBytes);
        switch (KeybagUnlocker.UnlockWithPasscodeKey(rekeyed, newPasscodeKey))
        {
            case UnlockResult.Success reopened:
                try
                {
                    // Only class membership is compared, not the key bytes themselves.
                    if (!reopened.Keys.AvailableClasses.SetEquals(availableClasses)
                        || !reopened.Keys.DeviceBoundClasses.SetEquals(deviceBoundClasses))
                    {
                        throw new KeybagFormatException("The re-wrapped keybag does not offer the same protection classes.");
                    }
                }
                finally
                {
                    // This runs in finally, so the reopened keys are disposed even when the
                    // class-set check throws.
                    reopened.Keys.Dispose();
                }
                break;
            default:
                throw new KeybagFormatException("The re-wrapped keybag does not open with the new password.");
        }
        return new KeybagRekeyResult.Success(keybagTlvBytes);
    }

    private static void Replace(Span<byte> value, ReadOnlySpan<byte> replacement, string tag)
    {
        // A length change would shift every later record, so it is rejected.
        if (value.Length != replacement.Length)
            throw new KeybagFormatException($"Keybag holds {tag} records of different lengths.");
        replacement.CopyTo(value);
    }

    private static void Rewrap(Span<byte> wrapped, ReadOnlySpan<byte> currentPasscodeKey, ReadOnlySpan<byte> newPasscodeKey)
    {
        // An RFC 3394 wrap is 8 bytes longer than its payload; for example, a 40-byte wrap holds a
        // 32-byte key.
        var payload = new byte[wrapped.Length - 8];
        try
        {
            if (!Rfc3394KeyWrap.TryUnwrap(currentPasscodeKey, wrapped, payload))
            {
                throw new KeybagFormatException("A class key in this keybag does not open with the password that opened the others.");
            }
            // The new wrap is written back over the old one and must fill exactly the same span.
            if (Rfc3394KeyWrap.Wrap(newPasscodeKey, payload, wrapped) != wrapped.Length)
                throw new KeybagFormatException("A re-wrapped class key changed length.");
        }
        finally
        {
            // The plaintext class key is wiped on both success and throw.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }
}
