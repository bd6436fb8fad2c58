/*
 * Splits a protobuf wire-format buffer into a flat list of its top-level fields without a schema.
 * Read accepts a buffer only if every field parses and otherwise returns an empty list;
 * length-delimited fields keep their raw bytes, which can be passed back to Read to look inside.
 * Text exposes such bytes as a string only when TryText accepts them, and First picks a field by
 * number.
 */
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

// Bounded protobuf scanner for MMKV/miniapp SPI blobs. It never materialises schemas and
// exposes only fields that pass strict wire parsing and field-number validation. Unknown
// or malformed trees are skipped, avoiding schema guesswork and parser recursion bounds.
internal readonly record struct ProtobufField(
    uint Number,
    int WireType,
    ulong Varint,
    ReadOnlyMemory<byte> Bytes)
{
    /// <summary>
    /// Varint holds the value for wire types 0, 1 and 5 and is 0 for type 2; Bytes is empty for
    /// type 0 and otherwise slices the input's memory. Text decodes again on every access.
    /// </summary>
    public string? Text => WireType == 2 && ProtobufMessage.TryText(Bytes.Span, out var text) ? text : null;
}

internal static class ProtobufMessage
{
    private const int MaximumFields = 4096;
    private const uint MaximumFieldNumber = (1u << 29) - 1;

    public static IReadOnlyList<ProtobufField> Read(ReadOnlyMemory<byte> bytes)
    {
        var fields = new List<ProtobufField>();
        var span = bytes.Span;
        var offset = 0;
        while (offset < span.Length)
        {
            // All-or-nothing: a bad tag, over-long varint, truncated value or more than 4096
            // fields discards everything read so far. Empty input also yields an empty list.
            if (fields.Count >= MaximumFields || !TryVarint(span, ref offset, out var key)) return [];
            // Example: bytes 08 96 01 give key 8, so field 1 with wire type 0, then varint 0x16 +
            // (0x01 << 7) = 150.
            if ((key >> 3) is 0 or > MaximumFieldNumber) return [];
            var number = (uint)(key >> 3);
            // Groups (3, 4) and types 6 and 7 fall to default and reject the buffer.
            switch ((int)(key & 7))
            {
                case 0:
                    if (!TryVarint(span, ref offset, out var value)) return [];
                    fields.Add(new ProtobufField(number, 0, value, ReadOnlyMemory<byte>.Empty));
                    break;
                case 1:
                    if (span.Length - offset < 8) return [];
                    fields.Add(new ProtobufField(number, 1, BitConverter.ToUInt64(span.Slice(offset, 8)),
                        bytes.Slice(offset, 8)));
                    offset += 8;
                    break;
                case 5:
                    if (span.Length - offset < 4) return [];
                    fields.Add(new ProtobufField(number, 5, BitConverter.ToUInt32(span.Slice(offset, 4)),
                        bytes.Slice(offset, 4)));
                    offset += 4;
                    break;
                case 2:
                    // length is compared with the remaining bytes as ulong before the int casts,
                    // so those casts cannot overflow.
                    if (!TryVarint(span, ref offset, out var length) || length > (ulong)(span.Length - offset))
                    {
                        return [];
                    }
                    fields.Add(new ProtobufField(number, 2, 0, bytes.Slice(offset, (int)length)));
                    offset += (int)length;
                    break;
                default: return [];
            }
        }
        return fields;
    }

    public static ProtobufField? First(IReadOnlyList<ProtobufField> fields, uint number)
    {
        foreach (var field in fields) if (field.Number == number) return field;
        return null;
    }

    // Constructor avoids Encoding.UTF8's replacement fallback.
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    // Strict UTF-8-only decoding and a control-character screen separate safe ASCII/identifier
    // fields from opaque encrypted or compressed blobs misaligned by a wrong wire type.
    internal static bool TryText(ReadOnlySpan<byte> bytes, out string? text)
    {
        text = null;
        try
        {
            var decoded = StrictUtf8.GetString(bytes);
            foreach (var character in decoded)
            {
                // char.IsControl also covers U+007F to U+009F. Empty input decodes to an empty
                // string and is accepted.
                if (char.IsControl(character) && character is not ('\t' or '\n' or '\r'))
                {
                    return false;
                }
            }
            text = decoded;
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    private static bool TryVarint(ReadOnlySpan<byte> bytes, ref int offset, out ulong value)
    {
        value = 0;
        // At most 10 bytes, enough for 64 bits; a varint still continuing after that, or cut off
        // by the end, fails, with offset already advanced.
        for (var shift = 0; shift < 10 && offset < bytes.Length; shift++)
        {
            var current = bytes[offset++];
            value |= (ulong)(current & 0x7F) << (shift * 7);
            if ((current & 0x80) == 0) return true;
        }
        return false;
    }
}
