/*
 * Extracts one HEVC still picture from a WXGF byte container and hands it to HeicStillWriter.
 * TryConvertToHeic scans for video-parameter-set start codes after the four-byte wxgf magic and
 * tries each match as the start of a NAL unit stream. TryReadPicture accepts a stream only if it
 * holds parameter sets followed by exactly one random-access picture. TryReadIccProfile then looks
 * for a profile in an APP2 segment in the bytes before that stream.
 */
using System.Buffers.Binary;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Converts the still pictures that WeChat 4 stores in its WXGF container into ordinary HEIF still
/// pictures. One container holds exactly one still picture. Its parameter sets and its single
/// random-access slice are taken from the container, and its colour profile from the container's header.
/// The result is written by the bundled reconstruction (<see cref="HevcNalUnit"/>,
/// <see cref="HevcSequenceParameterSet"/> and <see cref="HeicStillWriter"/>); no decoder is used.
/// </summary>
public static class WeChatPictureConverter
{
    /// <summary>
    /// Inputs above 64 MiB are refused before any scanning.
    /// </summary>
    public const int MaximumBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Caps how many start-code positions are tried, bounding the work on inputs full of false
    /// matches.
    /// </summary>
    private const int MaximumCandidates = 32;

    public static bool IsWeChatPicture(ReadOnlySpan<byte> bytes) => bytes.StartsWith("wxgf"u8);

    public static byte[]? TryConvertToHeic(ReadOnlySpan<byte> wxgf)
    {
        if (!IsWeChatPicture(wxgf) || wxgf.Length > MaximumBytes) return null;
        // Searching starts at offset 4, past the magic, and each later search begins three bytes
        // after the last match so that it skips that start code.
        for (int candidate = IndexOfVideoParameterSet(wxgf, 4), tried = 0;
             candidate >= 0 && tried < MaximumCandidates;
             candidate = IndexOfVideoParameterSet(wxgf, candidate + 3), tried++)
        {
            var picture = TryReadPicture(wxgf, candidate, out var sawSlice);
            if (picture is not null)
            {
                // The colour profile comes from the header; a header whose profile cannot be read
                // yields no picture.
                return TryReadIccProfile(wxgf[..candidate], out var profile)
                    ? HeicStillWriter.Write(picture.Sps, picture.ParameterSets, picture.Units, profile)
                    : null;
            }

            // Once a candidate has reached a random-access slice and still failed, no later
            // candidate is tried and the conversion fails.
            if (sawSlice)
            {
                return null;
            }
        }

        return null;
    }

    private static int IndexOfVideoParameterSet(ReadOnlySpan<byte> bytes, int offset)
    {
        if (offset >= bytes.Length)
        {
            return -1;
        }

        // 00 00 01 is the Annex B start code; 0x40 0x01 is a NAL header of type 32 (video
        // parameter set) with layer 0 and temporal id plus one equal to 1.
        var index = bytes[offset..].IndexOf((ReadOnlySpan<byte>)[0, 0, 1, 0x40, 1]);
        return index < 0 ? -1 : offset + index;
    }

    private static StillPicture? TryReadPicture(ReadOnlySpan<byte> bytes, int start, out bool sawSlice)
    {
        sawSlice = false;
        var headers = new List<ReadOnlyMemory<byte>>();
        var body = new List<ReadOnlyMemory<byte>>();
        HevcSequenceParameterSet? picture = null;
        var videoParameterSet = false;
        var parameterSet = false;
        var endedInBody = false;
        var ignoredBody = false;
        var firstSlices = 0;

        foreach (var range in HevcNalUnit.Split(bytes, start))
        {
            var unit = bytes[range];
            // Rejects units with the forbidden bit set, a non-zero layer, or a zero temporal id
            // plus one.
            if (unit.Length < 2 || (unit[0] & 0x80) != 0 || HevcNalUnit.LayerId(unit) != 0 || (unit[1] & 0x07) == 0)
            {
                return null;
            }

            var type = HevcNalUnit.Type(unit);
            // After an end-of-sequence or end-of-bitstream unit, only filler data may follow.
            if (ignoredBody && type != 38)
            {
                return null;
            }

            switch (type)
            {
                // Types 32 to 34 are the video, sequence and picture parameter sets; they are
                // accepted only before the first slice and are kept in stream order.
                case 32 when !endedInBody:
                    videoParameterSet = true;
                    headers.Add(unit.ToArray());
                    break;
                case 33 when !endedInBody:
                    // Only the first sequence parameter set is parsed; later ones are kept as
                    // bytes but not checked.
                    picture ??= HevcSequenceParameterSet.TryParse(unit);
                    if (picture is null)
                    {
                        return null;
                    }

                    headers.Add(unit.ToArray());
                    break;
                case 34 when !endedInBody:
                    parameterSet = true;
                    headers.Add(unit.ToArray());
                    break;
                // Access unit delimiters (35) and filler data (38) are dropped.
                case 35 when !endedInBody:
                    break;
                // Prefix SEI (39) is kept only before the slice, and suffix SEI (40) only after
                // it.
                case 39 when !endedInBody:
                case 40 when endedInBody:
                    body.Add(unit.ToArray());
                    break;
                case 36 or 37 when endedInBody:
                    ignoredBody = true;
                    break;
                case 38:
                    break;
                default:
                    // A slice that continues a picture is accepted only after one that starts it,
                    // and a second picture start rejects the candidate. For example, start,
                    // continuation, continuation passes, while a leading continuation fails.
                    if (HevcNalUnit.IsRandomAccessSlice(type) && unit.Length > 2)
                    {
                        sawSlice = true;
                        if (HevcNalUnit.StartsPicture(unit))
                        {
                            firstSlices++;
                        }
                        else if (!endedInBody)
                        {
                            return null;
                        }

                        if (firstSlices > 1)
                        {
                            return null;
                        }

                        endedInBody = true;
                        body.Add(unit.ToArray());
                        break;
                    }

                    return null;
            }
        }

        // All three parameter set kinds and exactly one starting slice are required.
        return (videoParameterSet && picture is not null && parameterSet && firstSlices == 1)
            ? new StillPicture(picture, headers, body)
            : null;
    }

    /// <summary>
    /// Reads a single-chunk ICC profile from a JPEG APP2 segment. With no ICC_PROFILE text at all,
    /// it succeeds with an empty profile; a tag without its terminating zero, a second tag, or a
    /// multi-chunk profile fails.
    /// </summary>
    private static bool TryReadIccProfile(ReadOnlySpan<byte> header, out ReadOnlySpan<byte> profile)
    {
        profile = default;
        var pattern = "ICC_PROFILE\0"u8;
        var offset = header.IndexOf(pattern);
        if (offset < 0)
        {
            return header.IndexOf("ICC_PROFILE"u8) < 0;
        }

        // The tag must sit directly after an FF E2 marker and its two-byte length, and it must
        // occur only once.
        if (offset < 4 || header[offset - 4] != 0xff || header[offset - 3] != 0xe2
            || header[(offset + 1)..].IndexOf(pattern) >= 0)
        {
            return false;
        }

        // The big-endian segment length counts its own two bytes, so offset - 2 plus the length is
        // the segment's end. For example, a length of 0x0210 with the tag at offset 20 gives an
        // end of 18 + 528 = 546.
        var begin = offset - 2 + BinaryPrimitives.ReadUInt16BigEndian(header[(offset - 2)..]);
        var data = offset + pattern.Length + 2;
        // The two bytes after the tag are the chunk number and the chunk count, both of which must
        // be 1, and the profile data must be non-empty and end within the header.
        if (begin > header.Length || data >= begin || header[offset + pattern.Length] != 1 || header[offset + pattern.Length + 1] != 1)
        {
            return false;
        }

        var candidate = header[data..begin];
        // An ICC profile's first four bytes give its total size, and bytes 36 to 39 hold the acsp
        // signature; 128 bytes is the length of the profile header.
        if (candidate.Length < 128
            || (int)BinaryPrimitives.ReadUInt32BigEndian(candidate) != candidate.Length
            || !candidate.Slice(36, 4).SequenceEqual("acsp"u8))
        {
            return false;
        }

        profile = candidate;
        return true;
    }

    private sealed record StillPicture(
        HevcSequenceParameterSet Sps,
        IReadOnlyList<ReadOnlyMemory<byte>> ParameterSets,
        IReadOnlyList<ReadOnlyMemory<byte>> Units);
}
