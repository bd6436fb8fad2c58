/*
 * Parses a keybag blob made of tag-length-value records into an immutable Keybag that holds its
 * header fields and a list of protection class records. Parse reads the records in order. The
 * first UUID and the first WRAP belong to the header, and each later UUID starts a new class. A
 * private ClassBuilder gathers that class's fields until the next UUID or the end of the blob adds
 * it to the list. Bad tags, lengths, sizes, counts or a missing required record raise
 * KeybagFormatException.
 */
using System.Buffers.Binary;
using System.Text;

namespace Valdetec.Core.Keybag;

/// <summary>
/// One protection class as carried in a keybag record.
/// </summary>
public sealed record KeybagClass(
    uint ClassId,
    Guid Uuid,
    ClassWrap Wrap,
    uint KeyType,
    ReadOnlyMemory<byte> WrappedKey,
    ReadOnlyMemory<byte> PublicKey)
{
    /// Passcode key alone, with no device stage.
    public bool IsPasscodeOnly =>
        Wrap.HasFlag(ClassWrap.PasscodeKey) && !Wrap.HasFlag(ClassWrap.DeviceKey);
}

/// <summary>
/// A parsed keybag: its header, the class key wrapping parameters, and the
/// per class records (protection class, wrapped key, public key).
/// </summary>
public sealed record Keybag(
    uint Version,
    uint Type,
    Guid Uuid,
    ReadOnlyMemory<byte> Hmck,
    uint WrapAttribute,
    ReadOnlyMemory<byte> Salt,
    uint Iterations,
    ReadOnlyMemory<byte>? DoubleProtectionSalt,
    uint? DoubleProtectionIterations,
    IReadOnlyList<KeybagClass> Classes)
{
    /// <summary>Largest accepted keybag.</summary>
    public const int MaxBytes = 64 * 1024;
    /// <summary>Largest accepted class count.</summary>
    public const int MaxClasses = 64;
    /// <summary>Iteration ceiling.</summary>
    public const uint MaxIterations = 100_000_000;

    /// <summary>
    /// Parse a keybag blob. The blob is a sequence of
    /// TLV records: 4 byte ASCII tag, 4 byte big endian length, value. Unknown tags are skipped
    /// rather than rejected so firmware revisions that add records still parse.
    /// </summary>
    public static Keybag Parse(ReadOnlyMemory<byte> tlv)
    {
        ReadOnlySpan<byte> b = tlv.Span;
        // The size limit is checked before any record is read, so a blob of 65,537 bytes is
        // rejected and one of 65,536 bytes goes on to parsing.
        if (b.Length > MaxBytes)
        {
            throw new KeybagFormatException(
                $"Keybag of {b.Length} bytes exceeds the {MaxBytes} byte limit.");
        }

        // VERS, TYPE and HMCK are optional and fall back to 0 or empty. The nullable locals record
        // whether a tag was seen, so the final checks can tell a missing record from a zero value.
        uint version = 0, type = 0;
        Guid? uuid = null;
        var hmck = ReadOnlyMemory<byte>.Empty;
        uint? wrapAttribute = null;
        ReadOnlyMemory<byte>? salt = null;
        uint? iterations = null;
        ReadOnlyMemory<byte>? dpSalt = null;
        uint? dpIterations = null;
        var classes = new List<KeybagClass>();
        // This is null until the second UUID record, so any class-level tag before that point
        // fails in RequireClass.
        ClassBuilder? current = null;

        int offset = 0;
        while (offset < b.Length)
        {
            // Each record needs 8 header bytes (4 for the tag, 4 for the length), so 5 leftover
            // bytes at the end throw here instead of being read past the end.
            if (b.Length - offset < 8)
            {
                throw new KeybagFormatException($"Truncated record header at offset {offset}.");
            }

            var tagBytes = b.Slice(offset, 4);
            // Only uppercase ASCII letters and digits are allowed, so the ASCII decode below maps
            // each byte to exactly one character.
            foreach (byte c in tagBytes)
            {
                bool upper = c is >= (byte)'A' and <= (byte)'Z';
                bool digit = c is >= (byte)'0' and <= (byte)'9';
                if (!(upper || digit))
                {
                    throw new KeybagFormatException($"Invalid record tag at offset {offset}.");
                }
            }
            string tag = Encoding.ASCII.GetString(tagBytes);
            uint length = BinaryPrimitives.ReadUInt32BigEndian(b.Slice(offset + 4, 4));
            offset += 8;
            // The comparison is done in uint, so a declared length such as 0xFFFFFFFF cannot
            // overflow. Once this passes, length is at most the remaining bytes, which fit in an
            // int.
            if (length > (uint)(b.Length - offset))
            {
                throw new KeybagFormatException(
                    $"Record {tag} at offset {offset - 8} declares {length} bytes but only {b.Length - offset} remain.");
            }
            // Record values are slices of the caller's memory, not copies, so HMCK, SALT, WPKY and
            // the other byte fields share the input buffer.
            var value = tlv.Slice(offset, (int)length);
            offset += (int)length;

            switch (tag)
            {
                case "VERS": version = ReadUInt32(value, tag); break;
                case "TYPE": type = ReadUInt32(value, tag); break;
                case "HMCK": hmck = value; break;
                case "SALT": salt = value; break;
                case "ITER": iterations = ReadIterations(value, tag); break;
                case "DPSL": dpSalt = value; break;
                case "DPIC": dpIterations = ReadIterations(value, tag); break;
                case "UUID":
                {
                    Guid recordUuid = ReadGuid(value, tag);
                    if (uuid is null)
                    {
                        // First UUID is the header; each later one keys a class.
                        uuid = recordUuid;
                        break;
                    }
                    // The class being built is stored before the new UUID replaces it. Because of
                    // this, a class's records must follow its own UUID.
                    FlushClass(current, classes);
                    current = new ClassBuilder(recordUuid);
                    break;
                }
                case "WRAP":
                    // The first WRAP anywhere in the blob is taken as the header attribute, even
                    // after a class UUID. Each later WRAP sets the current class's flags.
                    if (wrapAttribute is null)
                    {
                        wrapAttribute = ReadUInt32(value, tag);
                        break;
                    }
                    // The raw value is cast to ClassWrap without any check, so bits outside the
                    // two defined flags are kept as they are.
                    RequireClass(current, tag).Wrap = (ClassWrap)ReadUInt32(value, tag);
                    break;
                case "CLAS":
                    RequireClass(current, tag).ClassId = ReadUInt32(value, tag);
                    break;
                case "KTYP":
                    RequireClass(current, tag).KeyType = ReadUInt32(value, tag);
                    break;
                case "WPKY":
                    RequireClass(current, tag).WrappedKey = value;
                    break;
                case "PBKY":
                    RequireClass(current, tag).PublicKey = value;
                    break;
                default:
                    // Unknown record; ignored here.
                    break;
            }
        }

        // The last class has no following UUID to flush it, so it is added here.
        FlushClass(current, classes);

        // If a tag repeats, the later value overwrites the earlier one, so these checks see only
        // the last SALT or ITER.
        if (uuid is null || salt is null || iterations is null)
        {
            throw new KeybagFormatException("Keybag lacks UUID, SALT or ITER.");
        }
        if (classes.Count == 0)
        {
            throw new KeybagFormatException("Keybag contains no protection classes.");
        }
        // The double protection salt and iteration count come as a pair. Having only one of them
        // is rejected.
        if ((dpSalt is null) != (dpIterations is null))
        {
            throw new KeybagFormatException("DPSL and DPIC must both be present or both absent.");
        }

        return new Keybag(
            version,
            type,
            uuid.Value,
            hmck,
            wrapAttribute.GetValueOrDefault(),
            salt.Value,
            iterations.Value,
            dpSalt,
            dpIterations,
            classes);
    }

    /// <summary>
    /// A class must have a CLAS value. The count is checked before adding, so the list holds at
    /// most 64 classes and the 65th throws.
    /// </summary>
    private static void FlushClass(ClassBuilder? builder, List<KeybagClass> classes)
    {
        if (builder is null)
        {
            return;
        }
        if (builder.ClassId is null)
        {
            throw new KeybagFormatException("Protection class record has no CLAS value.");
        }
        if (classes.Count >= MaxClasses)
        {
            throw new KeybagFormatException($"Keybag declares more than {MaxClasses} protection classes.");
        }
        classes.Add(new KeybagClass(
            builder.ClassId.Value,
            builder.Uuid,
            builder.Wrap,
            builder.KeyType,
            builder.WrappedKey,
            builder.PublicKey));
    }

    private static ClassBuilder RequireClass(ClassBuilder? builder, string tag)
    {
        return builder ?? throw new KeybagFormatException(
            $"Record {tag} appears before any protection class UUID.");
    }

    /// <summary>
    /// The value must be exactly 4 bytes, read big-endian. For example, bytes 00 00 01 00 give 256.
    /// </summary>
    private static uint ReadUInt32(ReadOnlyMemory<byte> value, string tag)
    {
        if (value.Length != 4)
        {
            throw new KeybagFormatException($"Record {tag} must be exactly 4 bytes, found {value.Length}.");
        }
        return BinaryPrimitives.ReadUInt32BigEndian(value.Span);
    }

    private static uint ReadIterations(ReadOnlyMemory<byte> value, string tag)
    {
        uint n = ReadUInt32(value, tag);
        // Accepted range is 1 to 100,000,000. Zero is rejected along with anything above the
        // ceiling.
        if (n == 0 || n > MaxIterations)
        {
            throw new KeybagFormatException($"Record {tag} iteration count {n} is outside 1..{MaxIterations}.");
        }
        return n;
    }

    private static Guid ReadGuid(ReadOnlyMemory<byte> value, string tag)
    {
        if (value.Length != 16)
        {
            throw new KeybagFormatException($"Record {tag} must be exactly 16 bytes, found {value.Length}.");
        }
        // With bigEndian set to true, the 16 bytes are read in the order they appear in the
        // record.
        return new Guid(value.Span, bigEndian: true);
    }

    /// <summary>
    /// ClassId is nullable so FlushClass can tell a missing CLAS from a class ID of 0. The other
    /// fields default to 0 or empty when their tags are absent.
    /// </summary>
    private sealed class ClassBuilder
    {
        public ClassBuilder(Guid uuid) => Uuid = uuid;
        public Guid Uuid { get; }
        public uint? ClassId { get; set; }
        public ClassWrap Wrap { get; set; }
        public uint KeyType { get; set; }
        public ReadOnlyMemory<byte> WrappedKey { get; set; }
        public ReadOnlyMemory<byte> PublicKey { get; set; }
    }
}

/// <summary>
/// All format failures in Parse are reported with this type, and the message carries the offending
/// tag or offset.
/// </summary>
public sealed class KeybagFormatException : Exception
{
    public KeybagFormatException()
    {
    }

    public KeybagFormatException(string message)
        : base(message)
    {
    }

    public KeybagFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// How a class key is wrapped (the keybag's WRAP tag): by the device key, by the passcode key, or both.
/// </summary>
[Flags]
public enum ClassWrap : uint
{
    /// <summary>
    /// The values combine as bits. A value of 3 means both keys wrap the class key, and
    /// IsPasscodeOnly is true only when PasscodeKey is set without DeviceKey.
    /// </summary>
    DeviceKey = 1,
    PasscodeKey = 2
}
