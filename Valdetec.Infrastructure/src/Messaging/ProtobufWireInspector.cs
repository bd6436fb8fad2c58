/*
 * Walks a protobuf byte stream once, counting fields by wire type without decoding or keeping any
 * values, and ends in one of four states: Empty, Valid, Malformed or LimitExceeded. Inspect reads
 * a tag, splits it into field number and wire type, and skips that field's payload. A small fixed
 * stack matches start-group fields to their end markers. Length-delimited payloads are tested by
 * LooksLikeNestedMessage, a separate non-recursive check. Every early return still reports the
 * counts gathered up to that point.
 */
namespace Valdetec.Infrastructure.Messaging;

/// <summary>Bounded protobuf wire-shape parser; it never retains payload bytes.</summary>
internal static class ProtobufWireInspector
{
    // Aggregate facts, not semantic fields, are capped so adversarial non-empty
    // records cannot spin the local parser or overflow a fixed recursion buffer.
    private const int MaximumDepth = 64;
    private const int MaximumFields = 250_000;
    private const int MaximumNestedCandidateFields = 4_096;

    // Protocol buffers defines valid field numbers as 1 through 2^29-1. Larger
    // values silently wrapping into a 32-bit field number would fabricate
    // false continuity in the committed protocol-shape counters.
    private const uint MaximumFieldNumber = 536_870_911;

    /// <summary>Inspects one protobuf payload.</summary>
    /// <param name="bytes">Bytes beginning at the protobuf field stream.</param>
    /// <returns>Bounded counters and terminal wire state.</returns>
    public static ProtobufWireFacts Inspect(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return EmptyFacts;
        }

        var counts = new ProtobufWireCounter();
        var offset = 0;
        // Holds the field number of each open start-group, innermost last; depth is how many are
        // open, so the 64-slot buffer stays fixed and on the stack.
        Span<uint> groups = stackalloc uint[MaximumDepth];
        var depth = 0;
        while (offset < bytes.Length)
        {
            // A tag that is cut off or wider than ten bytes cannot be located, so the rest of the
            // stream is unreadable and the result is Malformed.
            if (!TryReadVarint(bytes, ref offset, out var tag))
            {
                return counts.ToFacts(ProtobufWireState.Malformed);
            }

            // The low three bits are the wire type and the rest is the field number; for example
            // tag 0x12 gives field 2, wire type 2, and tag 0x08 gives field 1, wire type 0.
            var field = tag >> 3;
            var wire = (int)(tag & 7u);
            // field is still a ulong here, so the range test runs before the narrowing cast below
            // and that cast cannot lose bits.
            if (field is 0 or > MaximumFieldNumber)
            {
                return counts.ToFacts(ProtobufWireState.Malformed);
            }

            var fieldNumber = (uint)field;
            // An end-group marker is protobuf control metadata, not an informative field.
            if (wire == 4)
            {
                // An end marker must close the most recent open group with the same number; for
                // example start-group 5 (tag 0x2B) is closed by end-group 5 (tag 0x2C), while an
                // end marker with no open group is Malformed.
                if (depth == 0 || groups[depth - 1] != fieldNumber)
                {
                    return counts.ToFacts(ProtobufWireState.Malformed);
                }

                depth--;
                continue;
            }

            // The counter is raised before the test, so a LimitExceeded result reports TotalFields
            // as 250,001; end markers never reach this line and are not counted.
            if (++counts.TotalFields > MaximumFields)
            {
                return counts.ToFacts(ProtobufWireState.LimitExceeded);
            }

            // Only open groups raise depth; fields inside length-delimited payloads are never
            // walked here, so they never affect this count.
            if (depth == 0)
            {
                counts.TopLevelFields++;
            }

            counts.MaximumField = Math.Max(counts.MaximumField, fieldNumber);
            switch (wire)
            {
                case 0:
                    counts.Varints++;
                    if (!TryReadVarint(bytes, ref offset, out _))
                    {
                        return counts.ToFacts(ProtobufWireState.Malformed);
                    }

                    break;
                case 1:
                    counts.Fixed64++;
                    if (!TrySkip(bytes, ref offset, 8))
                    {
                        return counts.ToFacts(ProtobufWireState.Malformed);
                    }

                    break;
                case 2:
                    counts.LengthDelimited++;
                    // The length must fit in an int and in the remaining bytes; both are checked
                    // before Slice, so the slice cannot go out of range, and offset never passes
                    // the end.
                    if (!TryReadVarint(bytes, ref offset, out var length)
                        || length > int.MaxValue
                        || length > (ulong)(bytes.Length - offset))
                    {
                        return counts.ToFacts(ProtobufWireState.Malformed);
                    }

                    var value = (int)length;
                    // A zero-length payload is never a candidate; the check only inspects the
                    // slice and adds nothing to the other counters.
                    if (value > 0 && LooksLikeNestedMessage(bytes.Slice(offset, value)))
                    {
                        counts.NestedCandidates++;
                    }

                    offset += value;
                    break;
                case 3:
                    counts.Groups++;
                    // Nesting deeper than 64 groups is reported as a resource limit rather than as
                    // damaged data.
                    if (depth == groups.Length)
                    {
                        return counts.ToFacts(ProtobufWireState.LimitExceeded);
                    }

                    groups[depth++] = fieldNumber;
                    break;
                case 5:
                    counts.Fixed32++;
                    if (!TrySkip(bytes, ref offset, 4))
                    {
                        return counts.ToFacts(ProtobufWireState.Malformed);
                    }

                    break;
                // Wire types 6 and 7 are undefined, and 4 was handled above.
                default:
                    return counts.ToFacts(ProtobufWireState.Malformed);
            }
        }

        // Groups still open at the end of input mean the stream was cut short, so it is Malformed.
        return counts.ToFacts(depth == 0 ? ProtobufWireState.Valid : ProtobufWireState.Malformed);
    }

    private static ProtobufWireFacts EmptyFacts { get; } = new(
        ProtobufWireState.Empty,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0);

    /// <summary>Counts a deliberately small nested protobuf heuristic.</summary>
    private static bool LooksLikeNestedMessage(ReadOnlySpan<byte> bytes)
    {
        // Uses the same tag and length rules as Inspect but rejects groups (wire types 3 and 4)
        // and any parse error outright, so only flat, fully consumable payloads count.
        var offset = 0;
        var fields = 0;
        while (offset < bytes.Length)
        {
            // A payload with more than 4,096 fields returns false even if it would parse, which
            // keeps each probe bounded.
            if (++fields > MaximumNestedCandidateFields)
            {
                return false;
            }

            if (!TryReadVarint(bytes, ref offset, out var tag))
            {
                return false;
            }

            var field = tag >> 3;
            if (field is 0 or > MaximumFieldNumber)
            {
                return false;
            }

            switch ((int)(tag & 7u))
            {
                case 0:
                    if (!TryReadVarint(bytes, ref offset, out _))
                    {
                        return false;
                    }

                    break;
                case 1:
                    if (!TrySkip(bytes, ref offset, 8))
                    {
                        return false;
                    }

                    break;
                case 2:
                    if (!TryReadVarint(bytes, ref offset, out var length)
                        || length > int.MaxValue
                        || length > (ulong)(bytes.Length - offset))
                    {
                        return false;
                    }

                    offset += (int)length;
                    break;
                case 5:
                    if (!TrySkip(bytes, ref offset, 4))
                    {
                        return false;
                    }

                    break;
                default:
                    return false;
            }
        }

        // Only an empty slice reaches here with zero fields.
        return fields > 0;
    }

    /// <summary>Reads a little-endian LEB128 value with a strict width bound.</summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> bytes, ref int offset, out ulong value)
    {
        // Each byte adds seven bits, least significant group first; for example 0xAC 0x02 gives 44
        // + (2 << 7) = 300.
        value = 0;
        for (var index = 0; index < 10 && offset < bytes.Length; index++)
        {
            var current = bytes[offset++];
            // A 64-bit varint's tenth byte may contribute only its lowest bit;
            // any additional high bit would silently wrap into a different field width.
            if (index == 9 && current > 1)
            {
                return false;
            }

            value |= (ulong)(current & 0x7f) << (index * 7);
            if ((current & 0x80) == 0)
            {
                return true;
            }
        }

        // Running out of input mid-value, or ten bytes that all set the continuation bit, both
        // fail; offset has already moved, but every caller stops on failure.
        return false;
    }

    /// <summary>Advances only to a byte already proven to be present.</summary>
    private static bool TrySkip(ReadOnlySpan<byte> bytes, ref int offset, int length)
    {
        // Comparing against the remaining byte count avoids the overflow that offset + length
        // could cause.
        if (length > bytes.Length - offset)
        {
            return false;
        }

        offset += length;
        return true;
    }

    /// <summary>Accumulates protocol-shape counts before projecting the terminal state once.</summary>
    private sealed class ProtobufWireCounter
    {
        /// <summary>
        /// Kept as int because it never goes beyond MaximumFields + 1.
        /// </summary>
        public int TotalFields { get; set; }

        public long TopLevelFields { get; set; }

        public long Varints { get; set; }

        public long Fixed64 { get; set; }

        public long LengthDelimited { get; set; }

        public long Groups { get; set; }

        public long Fixed32 { get; set; }

        public long NestedCandidates { get; set; }

        /// <summary>
        /// Stays 0 when no field was counted, such as a stream made only of a rejected tag.
        /// </summary>
        public uint MaximumField { get; set; }

        /// <summary>Creates the immutable wire facts for the detected state.</summary>
        public ProtobufWireFacts ToFacts(ProtobufWireState state) => new(
            state,
            TopLevelFields,
            Varints,
            Fixed64,
            LengthDelimited,
            Groups,
            Fixed32,
            NestedCandidates,
            MaximumField);
    }
}
