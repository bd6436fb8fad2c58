namespace Valdetec.Infrastructure.Messaging;

/// <summary>Distinguishes the ways an Apple iTunes keychain item can resist decoding.</summary>
internal enum AppleKeychainItemDecodeState
{
    /// <summary>Plaintext was decoded, or no plaintext was supported or expected.</summary>
    Ready,

    /// <summary>The version word is one this build does not implement.</summary>
    UnsupportedVersion,

    /// <summary>The framing's declared extent exceeds the item's plaintext.</summary>
    Malformed,

    /// <summary>The item's storage class is not in the backup keybag.</summary>
    ClassUnavailable,

    /// <summary>An AES class key did not unwrap the item key.</summary>
    IntegrityCheckFailed,

    /// <summary>
    /// This is kept apart from IntegrityCheckFailed, which the summary limits to an AES class key
    /// failing to unwrap the item key.
    /// </summary>
    AuthenticationFailed,
}
