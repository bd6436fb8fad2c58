using System.Text;

namespace Valdetec.Core.Activity;

/// <summary>
/// Message text previews in one growable block of UTF-8. Each entry is a
/// little-endian length and its bytes; -1 marks no text.
/// </summary>
internal sealed class ActivityTexts
{
    internal const int MaximumCharacters = 160;
    /// <summary>
    /// Two prefix bytes cap an entry at 65535 bytes. A full line is 161 chars, and
    /// GetMaxByteCount(161) is 486, so it fits well within that.
    /// </summary>
    private const int LengthPrefix = 2;

    private byte[] _bytes = new byte[4096];
    private int _used;

    internal int Size => _used;

    /// <summary>Stores the text as one line of at most 160 characters, the
    /// ellipsis counted, and returns its position, or -1 when nothing is
    /// stored.</summary>
    public int Add(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return -1;

        // The extra slot holds the ellipsis written after a full line.
        Span<char> line = stackalloc char[MaximumCharacters + 1];
        int size = OneLine(text, line);
        if (size == 0) return -1;

        // Room is reserved for the worst-case UTF-8 size, so GetBytes cannot run short. Only the
        // bytes actually written are counted into _used.
        var needed = LengthPrefix + Encoding.UTF8.GetMaxByteCount(size);
        // When the block cannot grow any further, nothing is stored.
        if (!EnsureRoom(needed)) return -1;

        int written = Encoding.UTF8.GetBytes(line[..size],
            _bytes.AsSpan(_used + LengthPrefix));
        int at = _used;
        // The low byte comes first; Get reads the two bytes in the same order.
        _bytes[at] = (byte)written;
        _bytes[at + 1] = (byte)(written >> 8);
        _used += LengthPrefix + written;
        return at;
    }

    /// <summary>An entry by its position; empty when there is none, or when
    /// the position does not point at a whole entry - this is also the guard
    /// against a corrupt stored slice reaching the screen.</summary>
    public string Get(int at)
    {
        // This rejects negative positions and any position without room for a prefix. The next
        // check rejects a length that runs past the used bytes.
        if (at < 0 || at + LengthPrefix > _used) return string.Empty;
        int length = _bytes[at] | (_bytes[at + 1] << 8);
        return at + LengthPrefix + length <= _used
            ? Encoding.UTF8.GetString(_bytes, at + LengthPrefix, length)
            : string.Empty;
    }

    /// <summary>Gives back the memory the doubling left over, when more than
    /// 4096 bytes of it lie unused.</summary>
    public void Trim()
    {
        // After a trim, the next Add grows the block again by doubling.
        if (_bytes.Length - _used > 4096) Array.Resize(ref _bytes, _used);
    }

    /// <summary>Trims the text and collapses runs of white space to one
    /// space; anything longer than the maximum is cut, never inside a
    /// surrogate pair, and marked with an ellipsis.</summary>
    private static int OneLine(string text, Span<char> line)
    {
        int count = 0;
        bool gap = false;
        foreach (var character in text.AsSpan().Trim())
        {
            // White space only marks a gap, so a run of it becomes at most one space before the
            // next visible character.
            if (char.IsWhiteSpace(character)) { gap = true; continue; }

            // The pending space counts toward the limit along with the character.
            int needed = gap && count > 0 ? 2 : 1;
            if (count + needed > MaximumCharacters)
            {
                // Never a broken pair at the cut: the ellipsis would stand for
                // half of one.
                if (count > 0 && char.IsHighSurrogate(line[count - 1])) count--;
                line[count++] = '\u2026';
                return count;
            }
            if (gap && count > 0) line[count++] = ' ';
            gap = false;
            line[count++] = character;
        }
        return count;
    }

    private bool EnsureRoom(int needed)
    {
        long required = (long)_used + needed;
        if (required <= _bytes.Length) return true;
        // Fails instead of sizing past the largest array .NET allows.
        if (required > Array.MaxLength) return false;

        // Doubles when that is enough. For example, 4096 used, 4096 long, and 500 needed gives
        // 8192.
        long size = Math.Min(Array.MaxLength, Math.Max(required, _bytes.Length * 2L));
        Array.Resize(ref _bytes, (int)size);
        return true;
    }
}
