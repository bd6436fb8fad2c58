/*
 * Turns already-decrypted Chrome Sync entities into display rows. A key prefix picks the data
 * type, then a per-type reader parses the protocol-buffer payload, either as-is or unwrapped from
 * enclosing messages, into small private records, which are mapped to SafariBookmark rows with a
 * title, detail text and timestamp. All parsing goes through ProtoReader, which walks fields in
 * order and clears IsValid on the first malformed tag or length. Top-level readers report that as
 * false, while nested readers (header, tab, navigation, redirect, packed lists) throw
 * InvalidDataException. Session entities are only collected at first; AppendSessionRecords needs
 * the whole list so it can name each tab's device by session tag.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Decodes already-decrypted Chrome Sync records. This type owns the Chrome
/// protocol-buffer trust boundary and turns every byte into typed fields.
/// Malformed known records return a generic failure.
/// </summary>
internal static class ChromeSyncDataDecoder
{
    /// <summary>
    /// Field numbers that TryDirectOrWrapped looks for when the stored bytes are not already the
    /// bare specifics message; each one is paired with exactly one reader below.
    /// </summary>
    private const uint TypedUrlSpecificsField = 40781;
    private const uint SessionSpecificsField = 50119;
    private const uint SendTabToSelfSpecificsField = 601980;
    private const uint HistorySpecificsField = 963985;

    /// <summary>
    /// Size caps against hostile input: ReadString throws above 1 MiB, per-message navigation and
    /// redirect lists stop at 10,000, and a single result list may not grow past 250,000 rows.
    /// </summary>
    private const int MaxStringBytes = 1_048_576;
    private const int MaxNavigationsPerTab = 10_000;
    private const int MaxDecodedRecords = 250_000;

    /// <summary>
    /// Result of TryReadDataType; it is meaningful only when that method returns true.
    /// </summary>
    private enum ChromeSyncDataType
    {
        Session,
        TypedUrl,
        SendTabToSelf,
        History
    }

    /// <summary>
    /// Decodes the key as strict UTF-8, so invalid bytes yield false instead of an exception. An
    /// optional "A-" prefix is dropped, then four prefixes are tried in order. Example:
    /// "A-history-dt-42" becomes "history-dt-42" and maps to History. Any other key yields false,
    /// with dataType left at Session.
    /// </summary>
    private static bool TryReadDataType(
        ReadOnlySpan<byte> keyBytes,
        out ChromeSyncDataType dataType)
    {
        // An out parameter must be assigned on every path; callers must ignore this value when
        // false is returned.
        dataType = ChromeSyncDataType.Session;
        string key;
        try
        {
            key = StrictUtf8.GetString(keyBytes);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        ReadOnlySpan<char> value = key.AsSpan();
        if (value.StartsWith("A-", StringComparison.Ordinal))
        {
            value = value[2..];
        }
        if (value.StartsWith("sessions-dt-", StringComparison.Ordinal))
        {
            dataType = ChromeSyncDataType.Session;
            return true;
        }
        if (value.StartsWith("typed_urls-dt-", StringComparison.Ordinal))
        {
            dataType = ChromeSyncDataType.TypedUrl;
            return true;
        }
        if (value.StartsWith("send_tab_to_self-dt-", StringComparison.Ordinal))
        {
            dataType = ChromeSyncDataType.SendTabToSelf;
            return true;
        }
        if (value.StartsWith("history-dt-", StringComparison.Ordinal))
        {
            dataType = ChromeSyncDataType.History;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only collects the session; rows come later from AppendSessionRecords once every header and
    /// tab is known.
    /// </summary>
    private static bool TryDecodeSessionEntity(
        ReadOnlySpan<byte> stored,
        List<DecodedSession> result)
    {
        if (!TryDirectOrWrapped(
                stored,
                SessionSpecificsField,
                TryReadSession,
                out DecodedSession? session)
            || session is null)
        {
            return false;
        }

        result.Add(session);
        return true;
    }

    /// <summary>
    /// Emits one Visit row per visit timestamp, pairing the visit at index i with the transition at
    /// index i. Visits whose timestamp is zero, negative or out of range are skipped. The method
    /// still returns true if any visit was decoded, even when every one was skipped.
    /// </summary>
    private static bool TryDecodeTypedUrlEntity(
        ReadOnlySpan<byte> stored,
        List<SafariBookmark> result)
    {
        if (!TryDirectOrWrapped(
                stored,
                TypedUrlSpecificsField,
                TryReadTypedUrl,
                out DecodedTypedUrl? typed)
            || typed is null
            || !TryDisplayableWebUrl(typed.Url, out string url))
        {
            return false;
        }

        // Falls back to the URL so a row never shows an empty title.
        string title = string.IsNullOrWhiteSpace(typed.Title)
            ? url
            : typed.Title;

        for (int index = 0; index < typed.Visits.Count; index++)
        {
            DateTimeOffset? visitedAt = WindowsMicroseconds(typed.Visits[index]);
            if (visitedAt is null)
            {
                continue;
            }

            // Transitions may be shorter than Visits. Example: with three visits and one
            // transition, visits two and three pass null, which TransitionName reads as 0.
            int? transition = index < typed.Transitions.Count
                ? typed.Transitions[index]
                : null;
            string detail = "Chrome Sync typed visit · "
                + TransitionName(transition);
            if (typed.Hidden)
            {
                detail += " · hidden from autocomplete";
            }
            result.Add(new SafariBookmark(
                title,
                url,
                detail,
                SafariRecordKind.Visit,
                visitedAt,
                "Chrome Sync",
                VisitCount: 1));
        }

        // Counts decoded visits, not rows appended, so an entity whose visits all had unusable
        // times still counts as handled.
        return typed.Visits.Count > 0;
    }

    /// <summary>
    /// Builds one SharedLink row with detail text such as "Chrome Sync shared tab · from Laptop ·
    /// opened". The timestamp is null when the shared time is zero or unrepresentable.
    /// </summary>
    private static bool TryDecodeSharedTabEntity(
        ReadOnlySpan<byte> stored,
        List<SafariBookmark> result)
    {
        if (!TryDirectOrWrapped(
                stored,
                SendTabToSelfSpecificsField,
                TryReadSharedTab,
                out DecodedSharedTab? shared)
            || shared is null
            || !TryDisplayableWebUrl(shared.Url, out string url))
        {
            return false;
        }

        List<string> details = ["Chrome Sync shared tab"];
        if (!string.IsNullOrWhiteSpace(shared.DeviceName))
        {
            details.Add("from " + shared.DeviceName);
        }
        details.Add(shared.Opened ? "opened" : "not opened");

        result.Add(new SafariBookmark(
            string.IsNullOrWhiteSpace(shared.Title) ? url : shared.Title,
            url,
            string.Join(" · ", details),
            SafariRecordKind.SharedLink,
            WindowsMicroseconds(shared.SharedTimeMicroseconds),
            "Chrome Sync"));
        return true;
    }

    /// <summary>
    /// Needs a usable visit time; each redirect with an http(s) URL becomes its own row sharing
    /// that time. Returns false if no redirect had a displayable URL.
    /// </summary>
    private static bool TryDecodeHistoryEntity(
        ReadOnlySpan<byte> stored,
        List<SafariBookmark> result)
    {
        if (!TryDirectOrWrapped(
                stored,
                HistorySpecificsField,
                TryReadHistory,
                out DecodedHistory? history)
            || history is null
            || history.Redirects.Count == 0)
        {
            return false;
        }

        DateTimeOffset? visitedAt = WindowsMicroseconds(
            history.VisitTimeMicroseconds);
        if (visitedAt is null)
        {
            return false;
        }

        int appended = 0;
        for (int index = 0; index < history.Redirects.Count; index++)
        {
            DecodedRedirect redirect = history.Redirects[index];
            if (!TryDisplayableWebUrl(redirect.Url, out string url))
            {
                continue;
            }
            // With three redirects the details read "redirect 1 of 3" through "redirect 3 of 3".
            // N0 formats through the current culture, so large counts gain group separators.
            string detail = history.Redirects.Count == 1
                ? "Chrome Sync history"
                : $"Chrome Sync history · redirect {index + 1:N0} of " +
                  $"{history.Redirects.Count:N0}";
            result.Add(new SafariBookmark(
                string.IsNullOrWhiteSpace(redirect.Title) ? url : redirect.Title,
                url,
                detail,
                SafariRecordKind.HistoryItem,
                visitedAt,
                "Chrome Sync",
                VisitCount: 1));
            appended++;
        }
        return appended > 0;
    }

    /// <summary>
    /// Works in two passes: first a tag-to-device-name map, then one CloudTab row per displayable
    /// navigation of every session that carries a tab.
    /// </summary>
    private static void AppendSessionRecords(
        IReadOnlyList<DecodedSession> sessions,
        List<SafariBookmark> result)
    {
        // Headers and body blocks normally share a session tag; use the final
        // header for a tag so an interleaved newer source wins deterministically.
        Dictionary<string, string> clients = sessions
            .Where(session => !string.IsNullOrWhiteSpace(session.SessionTag)
                && !string.IsNullOrWhiteSpace(session.ClientName))
            .GroupBy(session => session.SessionTag!, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Last().ClientName!,
                StringComparer.Ordinal);

        foreach (DecodedSession session in sessions.Where(session => session.Tab is not null))
        {
            DecodedSessionTab tab = session.Tab!;
            // Tabs without a tag, or whose tag has no named header, are labelled "synced device".
            string client = session.SessionTag is { Length: > 0 }
                && clients.TryGetValue(session.SessionTag, out string? name)
                    ? name
                    : "synced device";

            for (int index = 0; index < tab.Navigations.Count; index++)
            {
                DecodedNavigation navigation = tab.Navigations[index];
                if (!TryDisplayableWebUrl(navigation.Url, out string url))
                {
                    continue;
                }
                // CurrentNavigationIndex is -1 when the tab never set it, so no navigation is then
                // marked current.
                bool current = index == tab.CurrentNavigationIndex;
                List<string> details = [
                    current ? "Chrome Sync current tab" : "Chrome Sync tab navigation",
                    client,
                    TransitionName(navigation.Transition)
                ];
                if (tab.Pinned)
                {
                    details.Add("pinned");
                }

                // Prefers the navigation's own Unix-millisecond time, then the tab's last-active
                // time, else null.
                result.Add(new SafariBookmark(
                    string.IsNullOrWhiteSpace(navigation.Title) ? url : navigation.Title,
                    url,
                    string.Join(" · ", details),
                    SafariRecordKind.CloudTab,
                    UnixMilliseconds(navigation.TimestampMilliseconds)
                        ?? UnixMilliseconds(tab.LastActiveMilliseconds),
                    "Chrome Sync"));
                // The check runs after adding and counts every row already in result, including
                // rows of other types, so result may reach MaxDecodedRecords + 1 before the throw.
                if (result.Count > MaxDecodedRecords)
                {
                    throw new InvalidDataException(
                        "Chrome Sync contains too many session navigations.");
                }
            }
        }
    }

    /// <summary>
    /// Supports plain EntitySpecifics, a nested wrapper, and
    /// PersistedEntityData.specifics (field 21). Every layer must be valid
    /// protocol buffers.
    /// </summary>
    private static bool TryDirectOrWrapped<T>(
        ReadOnlySpan<byte> stored,
        uint specificsField,
        ProtoDecoder<T> decoder,
        out T? value)
        where T : class
    {
        // The bare form is tried first, and a successful parse wins. This order matters: a wrapper
        // that happens to parse as the target message is taken as-is.
        if (decoder(stored, out value))
        {
            return true;
        }

        // PersistedEntityData form: its field 21 holds EntitySpecifics, and inside that the type's
        // specifics field holds the message.
        if (TryFindLengthDelimited(stored, 21, out ReadOnlySpan<byte> persisted)
            && TryFindLengthDelimited(persisted, specificsField, out ReadOnlySpan<byte> specifics)
            && decoder(specifics, out value))
        {
            return true;
        }
        // Plain EntitySpecifics: the specifics field sits one level down. TryFindLengthDelimited
        // returns its last occurrence.
        if (TryFindLengthDelimited(stored, specificsField, out ReadOnlySpan<byte> direct)
            && decoder(direct, out value))
        {
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Shared shape of the TryRead* readers, so TryDirectOrWrapped can apply any of them at each
    /// wrapping level.
    /// </summary>
    private delegate bool ProtoDecoder<T>(
        ReadOnlySpan<byte> message,
        out T? value)
        where T : class;

    private sealed record DecodedSession(
        string? SessionTag,
        string? ClientName,
        DecodedSessionTab? Tab);

    /// <summary>
    /// CurrentNavigationIndex is -1 and LastActiveMilliseconds is 0 when the tab omitted them.
    /// </summary>
    private sealed record DecodedSessionTab(
        int CurrentNavigationIndex,
        bool Pinned,
        long LastActiveMilliseconds,
        IReadOnlyList<DecodedNavigation> Navigations);

    private sealed record DecodedNavigation(
        string? Url,
        string? Title,
        int? Transition,
        long TimestampMilliseconds);

    /// <summary>
    /// Visits are microseconds since the Windows epoch; Transitions runs parallel to Visits by
    /// index.
    /// </summary>
    private sealed record DecodedTypedUrl(
        string Url,
        string? Title,
        bool Hidden,
        IReadOnlyList<long> Visits,
        IReadOnlyList<int> Transitions);

    private sealed record DecodedSharedTab(
        string Url,
        string? Title,
        string? DeviceName,
        long SharedTimeMicroseconds,
        bool Opened);

    private sealed record DecodedHistory(
        long VisitTimeMicroseconds,
        IReadOnlyList<DecodedRedirect> Redirects);

    private sealed record DecodedRedirect(string? Url, string? Title);

    /// <summary>
    /// Base for the microsecond timestamps of typed URLs, shared tabs and history.
    /// </summary>
    private readonly static DateTimeOffset WindowsEpoch = new(
        1601, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// throwOnInvalidBytes makes malformed text throw DecoderFallbackException rather than being
    /// silently replaced, both in key parsing and in ReadString.
    /// </summary>
    private readonly static UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// One decoded field. Varint is set only for wire type 0, Bytes only for wire types 1, 2 and 5;
    /// Bytes is a slice of the reader's buffer, not a copy.
    /// </summary>
    private readonly ref struct ProtoField(
        uint number,
        int wireType,
        ulong varint,
        ReadOnlySpan<byte> bytes)
    {
        public uint Number { get; } = number;
        public int WireType { get; } = wireType;
        public ulong Varint { get; } = varint;
        public ReadOnlySpan<byte> Bytes { get; } = bytes;
    }

    /// <summary>
    /// Sequential reader: callers loop on TryRead until it returns false, then check IsValid to
    /// tell a clean end from an error. Once invalid it stays invalid. Group wire types 3 and 4 are
    /// rejected.
    /// </summary>
    private ref struct ProtoReader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        private int _offset;

        public bool IsValid { get; private set; } = true;

        public bool TryRead(out ProtoField field)
        {
            field = default;
            if (!IsValid || _offset >= _data.Length)
            {
                return false;
            }

            // A zero key or one wider than 32 bits cannot form a valid tag, so it marks the stream
            // invalid.
            if (!TryReadVarint(out ulong key)
                || key == 0
                || key > uint.MaxValue)
            {
                IsValid = false;
                return false;
            }

            // The low three bits carry the wire type and the rest carry the field number. Example:
            // key 0x1A (26) gives field 3, wire type 2.
            uint number = (uint)key >> 3;
            int wireType = (int)(key & 7);
            if (number == 0)
            {
                IsValid = false;
                return false;
            }

            switch (wireType)
            {
                case 0:
                    if (!TryReadVarint(out ulong varint))
                    {
                        IsValid = false;
                        return false;
                    }
                    field = new ProtoField(number, wireType, varint, default);
                    return true;

                case 1:
                    if (!TryTake(8, out ReadOnlySpan<byte> fixed64))
                    {
                        IsValid = false;
                        return false;
                    }
                    field = new ProtoField(number, wireType, 0, fixed64);
                    return true;

                case 2:
                    // Rejecting lengths above int.MaxValue keeps the cast to int from going
                    // negative.
                    if (!TryReadVarint(out ulong length)
                        || length > int.MaxValue
                        || !TryTake((int)length, out ReadOnlySpan<byte> bytes))
                    {
                        IsValid = false;
                        return false;
                    }
                    field = new ProtoField(number, wireType, 0, bytes);
                    return true;

                case 5:
                    if (!TryTake(4, out ReadOnlySpan<byte> fixed32))
                    {
                        IsValid = false;
                        return false;
                    }
                    field = new ProtoField(number, wireType, 0, fixed32);
                    return true;

                default:
                    IsValid = false;
                    return false;
            }
        }

        /// <summary>
        /// Little-endian base-128: each byte adds 7 bits and a set high bit means more follow.
        /// Example: 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. At most ten bytes are read.
        /// </summary>
        private bool TryReadVarint(out ulong value)
        {
            value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (_offset >= _data.Length)
                {
                    return false;
                }
                byte current = _data[_offset++];
                // At shift 63 only one bit still fits in 64 bits, so a tenth byte with any higher
                // bit set is an overflow.
                if (shift == 63 && (current & 0xfe) != 0)
                {
                    return false;
                }
                value |= (ulong)(current & 0x7f) << shift;
                if ((current & 0x80) == 0)
                {
                    return true;
                }
            }
            // Reached only when the tenth byte still had its continuation bit set.
            return false;
        }

        private bool TryTake(int length, out ReadOnlySpan<byte> value)
        {
            value = default;
            // Comparing against Length - length avoids the int overflow that _offset + length
            // could cause.
            if (length < 0 || _offset > _data.Length - length)
            {
                return false;
            }
            value = _data.Slice(_offset, length);
            _offset += length;
            return true;
        }
    }

    /// <summary>
    /// Reads a packed repeated varint payload with the same ten-byte rule as ProtoReader. An empty
    /// payload yields no values and stays valid.
    /// </summary>
    private ref struct PackedVarintReader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        private int _offset;

        public bool IsValid { get; private set; } = true;

        public bool TryRead(out ulong value)
        {
            value = 0;
            if (!IsValid || _offset >= _data.Length)
            {
                return false;
            }
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (_offset >= _data.Length)
                {
                    IsValid = false;
                    return false;
                }
                byte current = _data[_offset++];
                if (shift == 63 && (current & 0xfe) != 0)
                {
                    IsValid = false;
                    return false;
                }
                value |= (ulong)(current & 0x7f) << shift;
                if ((current & 0x80) == 0)
                {
                    return true;
                }
            }
            IsValid = false;
            return false;
        }
    }

    /// <summary>
    /// Reads tag (1), header (2) and tab (3); later repeats overwrite earlier ones. An entity
    /// carrying only a tag, or a header without a name and no tab, is rejected.
    /// </summary>
    private static bool TryReadSession(
        ReadOnlySpan<byte> message,
        out DecodedSession? session)
    {
        session = null;
        string? tag = null;
        string? client = null;
        DecodedSessionTab? tab = null;

        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            if (field.Number == 1 && field.WireType == 2)
            {
                tag = ReadString(field.Bytes);
            }
            else if (field.Number == 2 && field.WireType == 2)
            {
                client = ReadSessionHeader(field.Bytes);
            }
            else if (field.Number == 3 && field.WireType == 2)
            {
                tab = ReadSessionTab(field.Bytes);
            }
        }

        if (!reader.IsValid || (client is null && tab is null))
        {
            return false;
        }
        session = new DecodedSession(tag, client, tab);
        return true;
    }

    private static string? ReadSessionHeader(ReadOnlySpan<byte> message)
    {
        string? client = null;
        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            if (field.Number == 3 && field.WireType == 2)
            {
                client = ReadString(field.Bytes);
            }
        }
        if (!reader.IsValid)
        {
            throw new InvalidDataException(
                "A Chrome Sync session header is malformed.");
        }
        return client;
    }

    /// <summary>
    /// Malformed nested data throws here rather than returning false, so one bad tab aborts the
    /// whole decode instead of being skipped.
    /// </summary>
    private static DecodedSessionTab ReadSessionTab(ReadOnlySpan<byte> message)
    {
        int currentIndex = -1;
        bool pinned = false;
        long lastActive = 0;
        List<DecodedNavigation> navigations = [];

        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            switch (field.Number)
            {
                case 4 when field.WireType == 0:
                    // Keeping the low 32 bits restores negative values sent as 64-bit varints.
                    // Example: 0xFFFFFFFFFFFFFFFF becomes uint 0xFFFFFFFF, then int -1.
                    currentIndex = (int)(uint)field.Varint;
                    break;
                case 5 when field.WireType == 0:
                    pinned = field.Varint != 0;
                    break;
                case 7 when field.WireType == 2:
                    // Checked before adding, so a tab holds at most 10,000 navigations.
                    if (navigations.Count >= MaxNavigationsPerTab)
                    {
                        throw new InvalidDataException(
                            "A Chrome Sync tab has too many navigations.");
                    }
                    navigations.Add(ReadNavigation(field.Bytes));
                    break;
                case 14 when field.WireType == 0:
                    lastActive = (long)field.Varint;
                    break;
            }
        }
        if (!reader.IsValid)
        {
            throw new InvalidDataException(
                "A Chrome Sync session tab is malformed.");
        }
        return new DecodedSessionTab(
            currentIndex,
            pinned,
            lastActive,
            navigations);
    }

    /// <summary>
    /// Every field is optional; absent ones stay null, or 0 for the timestamp, which
    /// UnixMilliseconds turns into null.
    /// </summary>
    private static DecodedNavigation ReadNavigation(ReadOnlySpan<byte> message)
    {
        string? url = null;
        string? title = null;
        int? transition = null;
        long timestampMs = 0;

        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            switch (field.Number)
            {
                case 2 when field.WireType == 2:
                    url = ReadString(field.Bytes);
                    break;
                case 4 when field.WireType == 2:
                    title = ReadString(field.Bytes);
                    break;
                case 6 when field.WireType == 0:
                    transition = (int)(uint)field.Varint;
                    break;
                case 9 when field.WireType == 0:
                    timestampMs = (long)field.Varint;
                    break;
            }
        }
        if (!reader.IsValid)
        {
            throw new InvalidDataException(
                "A Chrome Sync tab navigation is malformed.");
        }
        return new DecodedNavigation(url, title, transition, timestampMs);
    }

    /// <summary>
    /// Visits (7) and transitions (8) are accepted in both unpacked and packed form, and may mix;
    /// values are appended in wire order.
    /// </summary>
    private static bool TryReadTypedUrl(
        ReadOnlySpan<byte> message,
        out DecodedTypedUrl? typed)
    {
        typed = null;
        string? url = null;
        string? title = null;
        bool hidden = false;
        List<long> visits = [];
        List<int> transitions = [];

        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            switch (field.Number)
            {
                case 1 when field.WireType == 2:
                    url = ReadString(field.Bytes);
                    break;
                case 2 when field.WireType == 2:
                    title = ReadString(field.Bytes);
                    break;
                case 4 when field.WireType == 0:
                    hidden = field.Varint != 0;
                    break;
                case 7 when field.WireType == 0:
                    visits.Add((long)field.Varint);
                    break;
                case 7 when field.WireType == 2:
                    ReadPackedInt64(field.Bytes, visits);
                    break;
                case 8 when field.WireType == 0:
                    transitions.Add((int)(uint)field.Varint);
                    break;
                case 8 when field.WireType == 2:
                    ReadPackedInt32(field.Bytes, transitions);
                    break;
            }
        }
        // A URL is required. The visit cap here catches long runs of unpacked values; packed runs
        // throw earlier in ReadPackedInt64.
        if (!reader.IsValid
            || string.IsNullOrWhiteSpace(url)
            || visits.Count > MaxDecodedRecords)
        {
            return false;
        }
        typed = new DecodedTypedUrl(
            url,
            title,
            hidden,
            visits,
            transitions);
        return true;
    }

    /// <summary>
    /// Here title is field 1 and URL is field 2, the reverse of the typed-URL message.
    /// </summary>
    private static bool TryReadSharedTab(
        ReadOnlySpan<byte> message,
        out DecodedSharedTab? shared)
    {
        shared = null;
        string? url = null;
        string? title = null;
        string? device = null;
        long sharedAt = 0;
        bool opened = false;

        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            switch (field.Number)
            {
                case 1 when field.WireType == 2:
                    title = ReadString(field.Bytes);
                    break;
                case 2 when field.WireType == 2:
                    url = ReadString(field.Bytes);
                    break;
                case 3 when field.WireType == 0:
                    sharedAt = (long)field.Varint;
                    break;
                case 4 when field.WireType == 2:
                    device = ReadString(field.Bytes);
                    break;
                case 8 when field.WireType == 0:
                    opened = field.Varint != 0;
                    break;
            }
        }
        if (!reader.IsValid || string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        shared = new DecodedSharedTab(url, title, device, sharedAt, opened);
        return true;
    }

    /// <summary>
    /// Needs a positive visit time and at least one redirect; the redirect count reuses the per-tab
    /// navigation cap.
    /// </summary>
    private static bool TryReadHistory(
        ReadOnlySpan<byte> message,
        out DecodedHistory? history)
    {
        history = null;
        long visitedAt = 0;
        List<DecodedRedirect> redirects = [];

        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            if (field.Number == 1 && field.WireType == 0)
            {
                visitedAt = (long)field.Varint;
            }
            else if (field.Number == 3 && field.WireType == 2)
            {
                if (redirects.Count >= MaxNavigationsPerTab)
                {
                    throw new InvalidDataException(
                        "A Chrome Sync history entity has too many redirects.");
                }
                redirects.Add(ReadRedirect(field.Bytes));
            }
        }
        if (!reader.IsValid || visitedAt <= 0 || redirects.Count == 0)
        {
            return false;
        }
        history = new DecodedHistory(visitedAt, redirects);
        return true;
    }

    /// <summary>
    /// A redirect may lack a URL or title; TryDecodeHistoryEntity skips it when the URL is
    /// unusable.
    /// </summary>
    private static DecodedRedirect ReadRedirect(ReadOnlySpan<byte> message)
    {
        string? url = null;
        string? title = null;
        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            if (field.Number == 2 && field.WireType == 2)
            {
                url = ReadString(field.Bytes);
            }
            else if (field.Number == 3 && field.WireType == 2)
            {
                title = ReadString(field.Bytes);
            }
        }
        if (!reader.IsValid)
        {
            throw new InvalidDataException(
                "A Chrome Sync history redirect is malformed.");
        }
        return new DecodedRedirect(url, title);
    }

    /// <summary>
    /// The limit counts every value in result, including ones added earlier by unpacked fields or
    /// other packed runs.
    /// </summary>
    private static void ReadPackedInt64(ReadOnlySpan<byte> bytes, List<long> result)
    {
        var reader = new PackedVarintReader(bytes);
        while (reader.TryRead(out ulong value))
        {
            result.Add((long)value);
            if (result.Count > MaxDecodedRecords)
            {
                throw new InvalidDataException(
                    "A Chrome Sync packed field contains too many values.");
            }
        }
        if (!reader.IsValid)
        {
            throw new InvalidDataException(
                "A Chrome Sync packed int64 field is malformed.");
        }
    }

    private static void ReadPackedInt32(ReadOnlySpan<byte> bytes, List<int> result)
    {
        var reader = new PackedVarintReader(bytes);
        while (reader.TryRead(out ulong value))
        {
            // Truncates to 32 bits the same way the unpacked transition path does.
            result.Add((int)(uint)value);
            if (result.Count > MaxDecodedRecords)
            {
                throw new InvalidDataException(
                    "A Chrome Sync packed field contains too many values.");
            }
        }
        if (!reader.IsValid)
        {
            throw new InvalidDataException(
                "A Chrome Sync packed int32 field is malformed.");
        }
    }

    /// <summary>
    /// Returns the last matching length-delimited field, but only if the whole message parses. A
    /// field with the wanted number and another wire type is ignored.
    /// </summary>
    private static bool TryFindLengthDelimited(
        ReadOnlySpan<byte> message,
        uint wantedField,
        out ReadOnlySpan<byte> value)
    {
        value = default;
        bool found = false;
        var reader = new ProtoReader(message);
        while (reader.TryRead(out ProtoField field))
        {
            if (field.Number == wantedField && field.WireType == 2)
            {
                value = field.Bytes;
                found = true;
            }
        }
        return reader.IsValid && found;
    }

    private static string ReadString(ReadOnlySpan<byte> bytes)
    {
        // Measured in bytes before decoding, so oversized input is refused without allocating a
        // string.
        if (bytes.Length > MaxStringBytes)
        {
            throw new InvalidDataException(
                "A Chrome Sync string exceeds the safety limit.");
        }
        return StrictUtf8.GetString(bytes);
    }

    /// <summary>
    /// Accepts only absolute http and https URLs and returns the candidate text unchanged, not the
    /// Uri's normalized form. The length check compares chars against the byte cap.
    /// </summary>
    private static bool TryDisplayableWebUrl(string? candidate, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(candidate)
            || candidate.Length > MaxStringBytes
            || !Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
            || (!uri.Scheme.Equals(
                    Uri.UriSchemeHttp,
                    StringComparison.OrdinalIgnoreCase)
                && !uri.Scheme.Equals(
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        url = candidate;
        return true;
    }

    private static DateTimeOffset? UnixMilliseconds(long value)
    {
        try
        {
            // Zero means unset; a non-zero negative value is a time before 1970.
            return value == 0
                ? null
                : DateTimeOffset.FromUnixTimeMilliseconds(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static DateTimeOffset? WindowsMicroseconds(long value)
    {
        // The upper bound is long.MaxValue / 10, so multiplying by TicksPerMicrosecond (10) cannot
        // overflow. Example: 11,644,473,600,000,000 µs lands on 1970-01-01 UTC.
        if (value <= 0 || value > 922_337_203_685_477_580)
        {
            return null;
        }
        try
        {
            // AddTicks throws past year 9999, which the catch turns into null.
            return WindowsEpoch.AddTicks(value * TimeSpan.TicksPerMicrosecond);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static string TransitionName(int? transition)
    {
        // Only the low 8 bits select the core type, so higher qualifier bits are ignored. Null is
        // read as 0, giving "link navigation". A masked value above 10 prints the full original
        // value, e.g. "transition 11".
        return ((transition ?? 0) & 0xff) switch
        {
            0 => "link navigation",
            1 => "typed navigation",
            2 => "bookmark navigation",
            3 => "automatic subframe",
            4 => "manual subframe",
            5 => "generated navigation",
            6 => "automatic top-level navigation",
            7 => "form submission",
            8 => "reload",
            9 => "keyword navigation",
            10 => "generated keyword navigation",
            _ => transition is null
                ? "transition unavailable"
                : "transition " + transition.Value.ToString(
                    CultureInfo.InvariantCulture)
        };
    }
}
