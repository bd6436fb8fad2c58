using System.Runtime.CompilerServices;
using Valdetec.Core.Errors;
using Valdetec.Core.Plist;

namespace Valdetec.Core.Manifest;

/// <summary>
/// Per-file attributes stored inside Manifest.db. The on-disk encoding is a binary plist holding an
/// NSKeyedArchiver archive, whose values may be UID references into the <c>$objects</c> array;
/// the decoder resolves those references. <paramref name="WrappedKey"/> holds a 44-byte wrapped
/// per-file key when one is present.
/// </summary>
public sealed record MbFileRecord(
    long Size,
    DateTimeOffset? LastModified,
    DateTimeOffset? Birth,
    DateTimeOffset? LastStatusChange,
    uint Mode,
    uint Flags,
    uint ProtectionClass,
    uint UserId,
    uint GroupId,
    long InodeNumber,
    ReadOnlyMemory<byte> WrappedKey,
    ReadOnlyMemory<byte> Digest,
    string? LinkTarget,
    string? RelativePath)
{
    public const int WrappedKeyLength = 44;

    /// <summary>True when a per-file wrapped key is present.</summary>
    public bool HasKey => WrappedKey.Length == WrappedKeyLength;

    /// <summary>
    /// The file type sits in the top nibble of the mode, so 0x81A4 masks to 0x8000, a regular file.
    /// </summary>
    public uint FileType => Mode & 0xF000;
    public bool IsSymlink => FileType == 0xA000;
    public bool IsDirectory => FileType == 0x4000;
    public bool IsRegularFile => FileType == 0x8000;
}

public static class MbFileRecordReader
{
    private static readonly DateTimeOffset UnixEpoch = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Decodes the Manifest.db <c>file</c> column blob: binary plist → NSKeyedArchiver archive → MBFile object.
    /// </summary>
    /// <exception cref="BackupFormatException">When the blob is not a valid NSKeyedArchiver archive.</exception>
    public static MbFileRecord Read(ReadOnlyMemory<byte> record, PlistLimits? limits = null)
    {
        PlistValue root;
        try
        {
            root = BinaryPlistReader.Parse(record, limits);
        }
        catch (PlistFormatException exception)
        {
            // Plist parse errors are rewrapped so that callers only handle BackupFormatException,
            // and the parser detail is kept as the inner exception.
            throw new BackupFormatException(
                BackupErrorCode.ManifestRecordMalformed,
                "Manifest file record is not a valid binary plist.",
                innerException: exception);
        }

        if (root is not PlistDict archive || root.Get("$objects")?.AsArray() is not { } objects)
        {
            throw new BackupFormatException(
                BackupErrorCode.ManifestRecordMalformed,
                "Manifest file record is not an NSKeyedArchiver archive.");
        }

        // The MBFile dictionary is usually the object the archive root points at; when it lacks a
        // ProtectionClass key, fall back to the first dictionary in the object pool that has one.
        PlistDict? file = ResolveDict(objects, archive.Get("$top").Get("root"));
        if (file is null || !file.Items.ContainsKey("ProtectionClass"))
        {
            // Takes the first match in pool order.
            file = objects.OfType<PlistDict>().FirstOrDefault(d => d.Items.ContainsKey("ProtectionClass"));
        }

        if (file is null)
        {
            throw new BackupFormatException(
                BackupErrorCode.ManifestRecordMalformed,
                "Manifest file record has no MBFile object.");
        }

        // Negative sizes are clamped to 0 so that callers can treat Size as a byte count.
        long size = Math.Max(0, file.Get("Size")?.AsInteger() ?? 0);
        ReadOnlyMemory<byte> wrappedKey = default;
        if (file.Items.TryGetValue("EncryptionKey", out PlistValue? keyRef))
        {
            // Falls back to scanning the pool only when EncryptionKey is present but does not
            // resolve to data. Resolved data of any length is kept as is, and HasKey then reports
            // whether it is a real key.
            wrappedKey = ResolveData(objects, keyRef) ?? FindOnlyWrappedKey(objects);
        }

        // Missing fields default to 0, null or empty instead of failing. LastModified falls back
        // to the MTime key.
        return new MbFileRecord(
            Size: size,
            LastModified: ResolveDate(objects, file.Get("LastModified") ?? file.Get("MTime")),
            Birth: ResolveDate(objects, file.Get("Birth")),
            LastStatusChange: ResolveDate(objects, file.Get("LastStatusChange")),
            Mode: ToUInt32(file.Get("Mode")),
            Flags: ToUInt32(file.Get("Flags")),
            ProtectionClass: ToUInt32(file.Get("ProtectionClass")),
            UserId: ToUInt32(file.Get("UserID")),
            GroupId: ToUInt32(file.Get("GroupID")),
            InodeNumber: file.Get("InodeNumber")?.AsInteger() ?? 0,
            WrappedKey: wrappedKey,
            Digest: ResolveData(objects, file.Get("Digest")) ?? default,
            LinkTarget: ResolveString(objects, file.Get("Target")),
            RelativePath: ResolveString(objects, file.Get("RelativePath")));
    }

    private static PlistValue? Resolve(IReadOnlyList<PlistValue> objects, PlistValue? value)
    {
        if (value is PlistUid uid)
        {
            // The bound check is done in ulong before the cast, so an oversized UID yields null
            // rather than an index exception.
            return uid.Value < (ulong)objects.Count ? objects[(int)uid.Value] : null;
        }

        return value;
    }

    private static PlistDict? ResolveDict(IReadOnlyList<PlistValue> objects, PlistValue? value) =>
        Resolve(objects, value) as PlistDict;

    private static string? ResolveString(IReadOnlyList<PlistValue> objects, PlistValue? value) =>
        Resolve(objects, value) switch
        {
            PlistString s => s.Value,
            PlistDict d => d.Get("NS.string")?.AsString(),
            _ => null,
        };

    private static ReadOnlyMemory<byte>? ResolveData(IReadOnlyList<PlistValue> objects, PlistValue? value) =>
        Resolve(objects, value) switch
        {
            PlistData d => d.Bytes,
            PlistDict dict when dict.Get("NS.data") is PlistData nested => nested.Bytes,
            _ => null,
        };

    private static DateTimeOffset? ResolveDate(IReadOnlyList<PlistValue> objects, PlistValue? value) =>
        Resolve(objects, value) switch
        {
            PlistDate d => d.Value,
            PlistInteger i => FromUnixSeconds(i.Value),
            PlistReal r => FromUnixSeconds(r.Value),
            PlistDict dict when dict.Get("NS.time")?.AsReal() is { } t => t.FromAppleSeconds(),
            _ => null,
        };

    private static DateTimeOffset? FromUnixSeconds(double seconds)
    {
        // The bounds are the Unix-second values of DateTimeOffset.MinValue and MaxValue.
        // Out-of-range, NaN or infinite times become null instead of letting AddTicks throw.
        if (!double.IsFinite(seconds) || seconds < -62_135_596_800.0 || seconds > 253_402_300_799.0)
        {
            return null;
        }

        return UnixEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond));
    }

    private static uint ToUInt32(PlistValue? value)
    {
        long integer = value?.AsInteger() ?? 0;
        // Values outside the uint range map to 0 rather than being truncated, so -1 and 4294967296
        // both become 0.
        return integer is < 0 or > uint.MaxValue ? 0 : (uint)integer;
    }

    /// <summary>
    /// Used when the MBFile dictionary's <c>EncryptionKey</c> does not resolve to data: if the object
    /// pool holds exactly one distinct 44-byte blob, that blob is taken as this record's wrapped key.
    /// </summary>
    private static ReadOnlyMemory<byte> FindOnlyWrappedKey(IReadOnlyList<PlistValue> objects)
    {
        ReadOnlyMemory<byte>? only = null;
        foreach (PlistValue value in objects)
        {
            ReadOnlyMemory<byte>? data = value switch
            {
                PlistDict dict when dict.Get("NS.data") is PlistData nested => nested.Bytes,
                PlistData raw => raw.Bytes,
                _ => null,
            };

            if (data is { Length: MbFileRecord.WrappedKeyLength } bytes)
            {
                // Repeated copies of the same 44 bytes are accepted, but two different 44-byte
                // blobs make the key ambiguous, so none is returned.
                if (only is { } existing && !existing.Span.SequenceEqual(bytes.Span))
                {
                    return default;
                }

                only = bytes;
            }
        }

        return only ?? default;
    }
}
