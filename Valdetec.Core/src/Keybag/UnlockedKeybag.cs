using System.Buffers.Binary;
using System.Security.Cryptography;
using Valdetec.Core.Crypto;

namespace Valdetec.Core.Keybag;

/// <summary>
/// A keybag whose class keys are available. Key material is zeroed on <see cref="Dispose"/>.
/// </summary>
public sealed class UnlockedKeybag : IDisposable
{
    /// <summary>The keybag's UUID.</summary>
    public Guid KeybagUuid { get; }

    /// <summary>Protection classes whose key is available.</summary>
    public IReadOnlySet<uint> AvailableClasses { get; }

    /// <summary>
    /// Classes the bag holds whose key is bound to the device and therefore not available.
    /// </summary>
    public IReadOnlySet<uint> DeviceBoundClasses { get; }

    private readonly Dictionary<uint, byte[]> _classKeys;
    private bool _disposed;

    internal UnlockedKeybag(Guid keybagUuid, Dictionary<uint, byte[]> classKeys,
        IReadOnlySet<uint> deviceBoundClasses)
    {
        KeybagUuid = keybagUuid;
        // The keybag takes the dictionary and its key arrays as given. Dispose zeroes them in
        // place, so the caller must not keep using them.
        _classKeys = classKeys;
        AvailableClasses = new HashSet<uint>(classKeys.Keys);
        DeviceBoundClasses = deviceBoundClasses;
    }

    /// <summary>
    /// Unwraps an item key blob — a 4-byte little-endian protection class followed by the AES-wrapped
    /// key — into <paramref name="key"/>, which must be 12 bytes shorter than the blob.
    /// </summary>
    public bool TryUnwrapItemKey(ReadOnlySpan<byte> itemKeyBlob, Span<byte> key,
        out uint classId, out ItemKeyFailure failure)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        classId = 0;

        // The 4-byte class plus a wrapped key of at least 24 bytes, in 8-byte blocks. Unwrapping
        // drops 8 bytes; for example, a 44-byte blob holds 40 wrapped bytes and yields a 32-byte
        // key.
        if (itemKeyBlob.Length < 28
            || (itemKeyBlob.Length - 4) % 8 != 0
            || key.Length != itemKeyBlob.Length - 4 - 8)
        {
            failure = ItemKeyFailure.MalformedBlob;
            return false;
        }

        // The class id is reported even when its key is missing or unwrapping fails.
        classId = BinaryPrimitives.ReadUInt32LittleEndian(itemKeyBlob[..4]);
        if (!_classKeys.TryGetValue(classId, out var classKey))
        {
            failure = ItemKeyFailure.ClassUnavailable;
            return false;
        }

        if (!Rfc3394KeyWrap.TryUnwrap(classKey, itemKeyBlob[4..], key))
        {
            failure = ItemKeyFailure.IntegrityCheckFailed;
            return false;
        }

        failure = ItemKeyFailure.None;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Zero each array before clearing, so the key bytes do not outlive the keybag.
        foreach (var classKey in _classKeys.Values)
            CryptographicOperations.ZeroMemory(classKey);
        _classKeys.Clear();
    }
}
