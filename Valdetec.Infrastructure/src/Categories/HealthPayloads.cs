using System.Buffers.Binary;
using System.Globalization;
using Valdetec.Core.Plist;

namespace Valdetec.Infrastructure.Categories;

/// <summary>one beat: seconds since the start of the stream, whether a gap preceded it.</summary>
internal readonly record struct HeartBeat(double Seconds, bool AfterGap);

/// <summary>one ecg recording: the raw µV waveform, its sampling rate, and which lead it was taken on.</summary>
internal sealed record HeartRecording(int Lead, double SamplesPerSecond, float[] Microvolts);

/// <summary>one audiometry point, with whichever ear measured it.</summary>
internal readonly record struct HearingEar(
    double Level, bool? Masked, double? LowerBound, double? UpperBound);

internal sealed record HearingPoint(
    double Frequency, string FrequencyUnit, string LevelUnit,
    HearingEar? Left, HearingEar? Right);

/// <summary>
/// Substance beneath the two health surfaces that carry their own shapes. An
/// electrocardiogram is a run of fixed-size beats or a protobuf waveform; an
/// audiogram is a keyed archive of <c>HKQuantity</c> and <c>HKUnit</c> objects.
/// Both return their table empty when the payload does not match.
/// </summary>
internal static class HealthPayloads
{
    /// <summary>
    /// An eight-byte double followed by an eight-byte flag word.
    /// </summary>
    private const int BeatBytes = 16;
    private static readonly PlistLimits HearingLimits = new()
    {
        MaxBytes = 4L * 1024 * 1024, MaxDepth = 32, MaxObjects = 200_000,
    };

    /// <summary>
    /// Walks a stream of 16-byte beats. Each beat is a little-endian double
    /// of seconds followed by one little-endian <c>uint64</c> whose value is
    /// either 0 or 1: 1 marks a gap before the beat.
    /// <para>
    /// A payload whose length is not a whole number of beats, or whose values
    /// do not fit that shape, is returned empty.
    /// </para>
    /// </summary>
    internal static List<HeartBeat> Beats(ReadOnlySpan<byte> payload)
    {
        var beats = new List<HeartBeat>(payload.Length / BeatBytes);
        // A trailing partial beat makes the whole stream empty rather than truncated.
        if (payload.Length % BeatBytes != 0)
        {
            return beats;
        }
        for (var offset = 0; offset < payload.Length; offset += BeatBytes)
        {
            var seconds = BinaryPrimitives.ReadDoubleLittleEndian(payload[offset..]);
            var flags = BinaryPrimitives.ReadUInt64LittleEndian(payload[(offset + 8)..]);
            // All or nothing: one negative, non-finite or flag-above-1 beat discards every beat
            // read so far.
            if (!double.IsFinite(seconds) || seconds < 0 || flags > 1)
            {
                beats.Clear();
                return beats;
            }
            beats.Add(new HeartBeat(seconds, flags == 1));
        }
        return beats;
    }

    /// <summary>
    /// Decodes an electrocardiogram message in protobuf wire format. Only the
    /// sampling rate and the first lead message are read; other fields are
    /// passed over without disturbing the rest of the decode.
    /// </summary>
    internal static HeartRecording Recording(ReadOnlySpan<byte> payload)
    {
        double sampling = 0;
        var lead = 0;
        List<float>? microvolts = null;
        var position = 0;
        while (position < payload.Length)
        {
            if (!TryField(payload, ref position, out var field, out var wire,
                    out var value, out _))
            {
                return null!;
            }
            // Wire type 1 guarantees an eight-byte slice for this read; a repeated rate field
            // overwrites the earlier one.
            if (field == 2 && wire == 1)
            {
                sampling = BinaryPrimitives.ReadDoubleLittleEndian(value);
            }
            else if (field == 1 && wire == 2 && microvolts is null &&
                     (microvolts = Lead(value, out lead)) is null)
            {
                return null!;
            }
        }
        // A missing rate stays 0 and fails here, as does an absent or empty lead.
        if (microvolts is null || microvolts.Count <= 0 ||
            !double.IsFinite(sampling) || sampling <= 0)
        {
            return null!;
        }
        return new HeartRecording(lead, sampling, [.. microvolts]);
    }

    /// <summary>Reads one lead message: its number and its samples, single or packed.</summary>
    private static List<float>? Lead(ReadOnlySpan<byte> message, out int lead)
    {
        lead = 0;
        // Each unpacked sample costs five bytes, a one-byte key for field 3 plus four data bytes,
        // so a 50-byte lead message reserves room for 10 samples.
        var volts = new List<float>(message.Length / 5);
        var offset = 0;
        while (offset < message.Length)
        {
            if (!TryField(message, ref offset, out var number, out var wire,
                    out var value, out var quantity))
            {
                return null;
            }
            if (number == 1 && wire == 0)
            {
                // A lead number past int.MaxValue becomes 0 rather than failing the message.
                lead = quantity <= int.MaxValue ? (int)quantity : 0;
            }
            else if (number == 3 && wire == 5)
            {
                volts.Add(BinaryPrimitives.ReadSingleLittleEndian(value));
            }
            else if (number == 3 && wire == 2)
            {
                // Only whole four-byte floats are read; a 10-byte packed run gives two samples and
                // its last two bytes are dropped.
                for (var at = 0; at + 4 <= value.Length; at += 4)
                {
                    volts.Add(BinaryPrimitives.ReadSingleLittleEndian(value[at..]));
                }
            }
        }
        return volts;
    }

    /// <summary>One protobuf field and the value it bounds. Lengths are bounded by what remains of <paramref name="data"/>.</summary>
    private static bool TryField(
        ReadOnlySpan<byte> data, ref int position, out int field, out int wire,
        out ReadOnlySpan<byte> value, out ulong number)
    {
        field = wire = 0;
        value = default;
        number = 0;
        // The field number must fit an int before the cast below.
        if (!TryVarint(data, ref position, out var key) || key >> 3 > int.MaxValue)
        {
            return false;
        }
        field = (int)(key >> 3);
        wire = (int)(key & 7);
        long length;
        switch (wire)
        {
            // A varint field has no slice; value stays default and the number carries the result.
            case 0: return TryVarint(data, ref position, out number);
            case 1: length = 8; break;
            case 5: length = 4; break;
            case 2:
                if (!TryVarint(data, ref position, out var declared) ||
                    declared > int.MaxValue)
                {
                    return false;
                }
                length = (long)declared;
                break;
            // Group wire types 3 and 4, and types 6 and 7, are refused, so a message using them
            // fails entirely.
            default: return false;
        }
        // With 4 bytes left, a wire-1 field needing 8 fails here instead of reading past the end.
        if (length > data.Length - position)
        {
            return false;
        }
        value = data.Slice(position, (int)length);
        position += (int)length;
        return true;
    }

    /// <summary>Reads a base-128 varint, refusing a length that cannot terminate at 64 bits.</summary>
    private static bool TryVarint(ReadOnlySpan<byte> data, ref int position, out ulong value)
    {
        value = 0;
        // Shifts 0 through 63 allow at most ten bytes. Bits of the tenth byte above its lowest
        // fall off the 64-bit value, and an eleventh continuation byte is refused.
        for (var shift = 0; shift < 64 && position < data.Length; shift += 7)
        {
            var current = data[position++];
            value |= (current & 0x7FUL) << shift;
            if ((current & 0x80) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Decodes the ordered collection of audiometry points. Each point holds
    /// its frequency quantity and up to two ear-specific sensitivities, with
    /// the side-matched test as a fallback. Every value carries its own unit,
    /// so the table states the unit rather than naming a column for it.
    /// </summary>
    internal static List<HearingPoint> Hearing(byte[] payload)
    {
        var result = new List<HearingPoint>();
        // The archive is capped at 4 MiB, nesting depth 32 and 200,000 objects.
        var archive = MessagePayloads.KeyedArchive.TryParse(
            payload, HearingLimits);
        // A root that is not a list yields an empty table.
        var points = archive?.List(archive.Root);
        if (points is null)
        {
            return result;
        }
        foreach (var point in points)
        {
            var frequencyQuantity = archive!.Member(point, "FrequencyKey");
            // A point without a finite frequency is skipped; the remaining points still decode.
            if (Value(archive, frequencyQuantity) is not { } frequency)
            {
                continue;
            }
            // Without tests, each ear has only its own quantity to go on.
            var tests = archive.List(archive.Member(point, "TestsKey")) ?? [];
            // Tests whose Side is 0 serve the left ear, 1 the right.
            var left = Ear(archive, archive.Member(point, "LeftEarSensitivityKey"), tests, 0);
            var right = Ear(archive, archive.Member(point, "RightEarSensitivityKey"), tests, 1);
            // Both ears share one level unit, taken from the left quantity first, then the right,
            // then dBHL.
            var levelUnit = Unit(archive, archive.Member(point, "LeftEarSensitivityKey")) ??
                            Unit(archive, archive.Member(point, "RightEarSensitivityKey")) ?? "dBHL";
            result.Add(new HearingPoint(
                frequency, Unit(archive, frequencyQuantity) ?? "Hz", levelUnit, left, right));
        }
        return result;
    }

    /// <summary>Reads one ear's result, falling back to the side-matched test's sensitivity.</summary>
    private static HearingEar? Ear(
        MessagePayloads.KeyedArchive archive, PlistValue level,
        IReadOnlyList<PlistValue> tests, long side)
    {
        var measured = tests.FirstOrDefault(candidate =>
            archive.Integer(archive.Member(candidate, "Side")) == side);
        if ((Value(archive, level) ??
             Value(archive, archive.Member(measured, "Sensitivity"))) is not { } value)
        {
            return null;
        }
        // Masking and clamping bounds come only from the side-matched test, even when the level
        // came from the point's own quantity.
        var range = archive.Member(measured, "ClampingRange");
        return new HearingEar(
            value,
            archive.Member(measured, "Masked").AsBool(),
            Value(archive, archive.Member(range, "LowerBoundKey")),
            Value(archive, archive.Member(range, "UpperBoundKey")));
    }

    /// <summary>The real-valued quantity an <c>HKQuantity</c> wraps, by its <c>ValueKey</c>.</summary>
    internal static double? Value(MessagePayloads.KeyedArchive archive, PlistValue quantity)
    {
        var real = archive.Member(quantity, "ValueKey").AsReal();
        // NaN and infinities count as absent.
        return real is { } value && double.IsFinite(value) ? value : null;
    }

    /// <summary>The symbol an <c>HKQuantity</c>'s unit is defined by.</summary>
    internal static string? Unit(MessagePayloads.KeyedArchive archive, PlistValue quantity) =>
        archive.Text(archive.Member(archive.Member(quantity, "UnitKey"), "HKUnitStringKey"));

    /// <summary>
    /// A measurement in general format with six significant digits, in the
    /// invariant culture and with a lower-case exponent marker; a value that
    /// is not finite gives an empty string.
    /// </summary>
    internal static string General(double value) =>
        !double.IsFinite(value)
            ? string.Empty
            : value.ToString("G6", CultureInfo.InvariantCulture) is var general &&
              general.IndexOf('E', StringComparison.Ordinal) is var exponent and >= 0
                ? string.Concat(general.AsSpan(0, exponent), "e", general.AsSpan(exponent + 1))
                : general;
}
