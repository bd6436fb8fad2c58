using System.Security.Cryptography;
using Valdetec.Core.Crypto;

namespace Valdetec.Core.Keybag;

/// <summary>What <see cref="KeybagUnlocker"/> produced.</summary>
public abstract record UnlockResult
{
    private UnlockResult() { }

    /// <summary>The keybag was opened and its wrapped class keys unwrapped.</summary>
    public sealed record Success(UnlockedKeybag Keys) : UnlockResult;

    /// <summary>The password-wrapped class keys failed the RFC 3394 integrity check.</summary>
    public sealed record WrongPassword : UnlockResult
    {
        /// <summary>Singleton returned when a class key's integrity check fails.</summary>
        public static WrongPassword Instance { get; } = new();
    }

    /// <summary>The keybag holds no class keys a password can unwrap.</summary>
    public sealed record NothingToUnlock : UnlockResult
    {
        /// <summary>Singleton returned when the keybag has no password-wrapped classes.</summary>
        public static NothingToUnlock Instance { get; } = new();
    }
}

/// <summary>
/// The keybag key ladder: <c>user password → DKey → per-class keys</c>.
/// </summary>
public static class KeybagUnlocker
{
    private const int DerivedKeyLength = 32;

    /// <summary>Length, in bytes, of the passcode key for a keybag opened with a password.</summary>
    public const int PasscodeKeyLength = DerivedKeyLength;

    /// <summary>
    /// Opens <paramref name="keybag"/> with <paramref name="passwordUtf8"/> and unwraps
    /// the class keys it wraps with that password.
    /// </summary>
    /// <remarks>
    /// Done in one step here so the intermediate passcode key never outlives the
    /// unwrap. See <see cref="DerivePasscodeKey"/> and
    /// <see cref="UnlockWithPasscodeKey"/> for the pieces.
    /// </remarks>
    public static UnlockResult Unlock(Keybag keybag, ReadOnlySpan<byte> passwordUtf8)
    {
        ArgumentNullException.ThrowIfNull(keybag);

        // The key lives on the stack and is wiped in finally, whatever UnlockWithPasscodeKey
        // returns or throws.
        Span<byte> passcodeKey = stackalloc byte[DerivedKeyLength];
        try
        {
            DerivePasscodeKey(keybag, passwordUtf8, passcodeKey);
            return UnlockWithPasscodeKey(keybag, passcodeKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passcodeKey);
        }
    }

    /// <summary>
    /// PBKDF2 step of the ladder — the slow one, and the only one that needs the password.
    /// Fills <paramref name="passcodeKey"/> with the 32-byte passcode key, reusable for
    /// <see cref="UnlockWithPasscodeKey"/>.
    /// </summary>
    public static void DerivePasscodeKey(Keybag keybag, ReadOnlySpan<byte> passwordUtf8, Span<byte> passcodeKey)
    {
        ArgumentNullException.ThrowIfNull(keybag);
        if (passcodeKey.Length != DerivedKeyLength)
            throw new ArgumentException($"The passcode key buffer must be {DerivedKeyLength} bytes.", nameof(passcodeKey));

        // Double-protected keybags derive from the password first.
        Span<byte> preliminary = stackalloc byte[DerivedKeyLength];
        try
        {
            // The span is scoped so it can point at the stack buffer preliminary.
            scoped ReadOnlySpan<byte> password = passwordUtf8;
            // Both the salt and the iteration count must be present. Otherwise there is a single
            // PBKDF2-SHA1 pass over the raw password.
            if (keybag.DoubleProtectionSalt is { } dpSalt && keybag.DoubleProtectionIterations is { } dpIterations)
            {
                // The 32-byte SHA-256 output becomes the password input of the SHA-1 step.
                Pbkdf2.DeriveSha256(passwordUtf8, dpSalt.Span, checked((int)dpIterations), preliminary);
                password = preliminary;
            }

            // An iteration count above int.MaxValue throws OverflowException rather than wrapping.
            Pbkdf2.DeriveSha1(password, keybag.Salt.Span, checked((int)keybag.Iterations), passcodeKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(preliminary);
        }
    }

    /// <summary>The RFC 3394 half of the ladder: needs no password, so a process can cache the <paramref name="passcodeKey"/> and never keep the password itself.</summary>
    public static UnlockResult UnlockWithPasscodeKey(Keybag keybag, ReadOnlySpan<byte> passcodeKey)
    {
        ArgumentNullException.ThrowIfNull(keybag);

        var classKeys = new Dictionary<uint, byte[]>();
        var deviceBoundClasses = new HashSet<uint>();
        var foundWrappedKey = false;
        foreach (var keybagClass in keybag.Classes)
        {
            // Classes not wrapped with the passcode key are skipped and do not count toward
            // foundWrappedKey.
            if (!keybagClass.Wrap.HasFlag(ClassWrap.PasscodeKey))
                continue;

            var wrapped = keybagClass.WrappedKey.Span;
            // RFC 3394 needs an 8-byte integrity block plus at least two 8-byte blocks, so 24
            // bytes is the minimum. A malformed wrap is reported as a wrong password.
            if (wrapped.Length < 24 || wrapped.Length % 8 != 0)
            {
                // Keys already unwrapped are wiped, so a failure returns no key material.
                Discard(classKeys);
                return UnlockResult.WrongPassword.Instance;
            }

            var unwrapped = new byte[wrapped.Length - 8];
            if (!Rfc3394KeyWrap.TryUnwrap(passcodeKey, wrapped, unwrapped))
            {
                Discard(classKeys);
                return UnlockResult.WrongPassword.Instance;
            }
            foundWrappedKey = true;

            if (keybagClass.Wrap.HasFlag(ClassWrap.DeviceKey))
            {
                // A device-key wrap leaves the key still encrypted with a device-bound key,
                // so what is recorded here must not be used for file data. Keep it out of
                // the key dictionary so a lookup of that class finds nothing rather than garbage.
                CryptographicOperations.ZeroMemory(unwrapped);
                // The class is still reported, so callers can tell it exists but cannot decrypt
                // with it.
                deviceBoundClasses.Add(keybagClass.ClassId);
                continue;
            }

            classKeys[keybagClass.ClassId] = unwrapped;
        }

        // Any unwrap failure returned earlier, so this is reached only when no class is
        // passcode-wrapped.
        if (!foundWrappedKey)
            return UnlockResult.NothingToUnlock.Instance;

        return new UnlockResult.Success(new UnlockedKeybag(keybag.Uuid, classKeys, deviceBoundClasses));
    }

    private static void Discard(Dictionary<uint, byte[]> classKeys)
    {
        foreach (var key in classKeys.Values)
            CryptographicOperations.ZeroMemory(key);
        classKeys.Clear();
    }
}
