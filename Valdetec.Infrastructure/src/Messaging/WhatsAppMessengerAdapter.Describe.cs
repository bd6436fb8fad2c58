using System.Globalization;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Reads a materialised WhatsApp <c>ChatStorage.sqlite</c> as a redacted timeline broker.</summary>
public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>Returns a reaction as an event of its own, so the emoji is findable by search
    /// and countable by the reaction map — both of which work on conversation text and would
    /// otherwise never see what reactions say.
    ///
    /// It takes the reaction's own time when one is stored and its parent’s timestamp otherwise.</summary>
    private TimelineEvent ToReaction(
        TimelineEvent message,
        WhatsAppReaction reaction,
        int index,
        IReadOnlyDictionary<string, string> namedPeople)
    {
        // Reactions by the account owner carry no sender address. A reaction without a Jid gets no
        // name.
        var sender = reaction.FromOwner ? null : WhatsAppAddress(reaction.Jid);
        var senderName = reaction.FromOwner || reaction.Jid is null ? null : ResolvePersonName(reaction.Jid, namedPeople);
        // The same dictionary instance backs both the content extras and the event extras.
        var extra = new Dictionary<string, string>(StringComparer.Ordinal) { ["reaction"] = reaction.Emoji, ["reactsTo"] = message.Id };
        // The index keeps ids distinct when one message has several reactions. For example,
        // "m1:reaction:0" and "m1:reaction:1".
        return new TimelineEvent(
            message.Id + ":reaction:" + index.ToString(CultureInfo.InvariantCulture),
            message.ConversationId,
            TimelineEventKind.Reaction,
            reaction.Time ?? message.Timestamp,
            sender,
            senderName,
            reaction.FromOwner,
            new MessageContent(reaction.Emoji, [], [], [reaction.Emoji], [], message.Id, extra),
            message.Id,
            false,
            false,
            null,
            extra,
            SenderAddress: sender);
    }

    /// <summary>Flattens a poll into searchable conversation text: the question, then each option
    /// on its own line, with the counts the app stored alongside it.</summary>
    private static string? DescribePoll(WhatsAppPoll poll, Dictionary<string, string> fields)
    {
        // pollQuestion is only written when a question exists, but the option count is always
        // written, even as "0".
        if (poll.Question is not null) fields["pollQuestion"] = poll.Question;
        fields["pollOptionCount"] = poll.Options.Count.ToString(CultureInfo.InvariantCulture);

        var lines = new List<string>(poll.Options.Count + 1);
        if (poll.Question is not null) lines.Add(poll.Question);
        for (var i = 0; i < poll.Options.Count; i++)
            lines.Add("• " + (poll.Options[i] ?? $"Option {i + 1}"));
        // The result is null only when there is neither a question nor any option. An unnamed
        // option is labelled by its 1-based position, for example "Option 2".
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }

    /// <summary>Phrases a call as text so search and the summariser treat it like any other event:
    /// “Missed video call · 1:02”. Structured fields carry the same facts.</summary>
    private static string DescribeCall(WhatsAppCall? call, bool fromOwner, Dictionary<string, string> fields)
    {
        // A null call yields "unknown" for both medium and outcome.
        var medium = call?.IsVideo switch { true => "video", false => "voice", null => "unknown" };
        var outcome = call?.OutcomeCode switch
        {
            0 => "answered",
            1 => "missed",
            2 => "failed",
            3 => "declined",
            // The call was answered on another of this account's devices.
            4 => "answered-elsewhere",
            5 => "ongoing",
            6 or 7 => "silenced",
            _ => "unknown",
        };
        fields["callMedium"] = medium;
        fields["callOutcome"] = outcome;
        fields["callDirection"] = fromOwner ? "outgoing" : "incoming";

        // With no call row the text reads "Incoming call" or "Outgoing call", because a null call
        // falls to the unknown outcome.
        var kind = medium == "unknown" ? "call" : medium + " call";
        var what = outcome switch
        {
            "missed" => "Missed " + kind,
            "declined" => "Declined " + kind,
            "failed" => "Failed " + kind,
            "silenced" => "Silenced " + kind,
            "answered-elsewhere" => $"{char.ToUpperInvariant(kind[0])}{kind[1..]} answered on another device",
            _ => (fromOwner ? "Outgoing " : "Incoming ") + kind,
        };
        // A missing, zero or negative duration adds neither the field nor the suffix.
        if (call?.DurationSeconds is > 0 and var seconds)
        {
            fields["callDurationSeconds"] = seconds.ToString(CultureInfo.InvariantCulture);
            what += " · " + CallDuration(seconds);
        }
        return what;
    }

    private static string CallDuration(long seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        // TotalHours is not capped at 24. For example, 62 s gives "1:02", 3725 s gives "1:02:05"
        // and 90000 s gives "25:00:00".
        return span.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{span.Minutes}:{span.Seconds:00}");
    }

    /// <summary>The kind-specific label for a view-once media row, or <see langword="null"/> when the
    /// row is not view-once.</summary>
    private static string? ViewOnceLabel(long messageType) => messageType switch
    {
        38 => "View-once photo",
        39 => "View-once video",
        53 => "View-once voice message",
        _ => null,
    };

    /// <summary>
    /// The order runs from names the user chose or recognises through to the bare number, and the
    /// first non-null source wins.
    /// </summary>
    private string? ResolveSenderName(WhatsAppMessengerAdapter.MessageRow row, string? senderAddress)
    {
        var jid = row.AuthorJid;
        return DisplayText(row.MemberContactName, rejectEncodedPayload: true)
            ?? _contactNames.Resolve(jid)
            ?? (senderAddress is not null ? _addressBook?.ResolveName(senderAddress) : null)
            ?? DisplayText(row.PushName, rejectEncodedPayload: true)
            ?? DisplayText(row.ProfilePushName, rejectEncodedPayload: true)
            ?? DisplayText(row.MemberFirstName, rejectEncodedPayload: true)
            // The canonical phone number only reaches a label when nothing the user recognises
            // exists.
            ?? senderAddress;
    }

    /// <summary>WhatsApp's own profile <c>ZPUSHNAME</c> dictionary, looked up in batches for senders
    /// without a stored push name. Profiles with no entry keep the phone-number fallback.</summary>
    private async Task<IReadOnlyDictionary<string, string>> LoadProfilePushNamesAsync(
        IReadOnlyList<WhatsAppMessengerAdapter.MessageRow> rows,
        CancellationToken cancellationToken)
    {
        // Only non-owner rows whose stored push name is missing or a placeholder need the profile
        // lookup.
        var jids = rows.Where(row => !row.FromOwner && DisplayText(row.PushName, rejectEncodedPayload: true) is null
                && !string.IsNullOrWhiteSpace(row.AuthorJid))
            .Select(row => row.AuthorJid!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Returning early avoids building an empty IN () list, which SQLite rejects.
        if (jids.Length == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // Batches of 400 keep each statement's parameter count under SQLite's host-parameter
        // limit. Names from every batch merge into one dictionary.
        foreach (var batch in jids.Chunk(400))
        {
            using var command = _database.Connection.CreateCommand();
            var parameters = new string[batch.Length];
            for (var index = 0; index < batch.Length; index++)
            {
                parameters[index] = "$jid" + index.ToString(CultureInfo.InvariantCulture);
                command.Parameters.AddWithValue(parameters[index], batch[index]);
            }
            // ORDER BY Z_PK DESC combined with TryAdd below means the highest-keyed profile row
            // wins when one JID has several push names.
            command.CommandText = $"""
                SELECT ZJID, ZPUSHNAME
                FROM ZWAPROFILEPUSHNAME
                WHERE ZJID IN ({string.Join(", ", parameters)})
                  AND nullif(trim(ZPUSHNAME), '') IS NOT NULL
                ORDER BY Z_PK DESC;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var jid = reader.GetString(0).Trim();
                var name = DisplayText(reader.GetString(1), rejectEncodedPayload: true);
                if (name is not null)
                {
                    names.TryAdd(jid, name);
                }
            }
        }

        return names;
    }

    private static Dictionary<string, string> ConversationFields(
        WhatsAppMessengerAdapter.ConversationRow row,
        string? address)
    {
        // bool.ToString yields "True" or "False" in the fields.
        var isGroup = IsGroup(row.ContactJid, row.SessionType);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["isGroup"] = isGroup.ToString(CultureInfo.InvariantCulture),
            ["sessionType"] = row.SessionType.ToString(CultureInfo.InvariantCulture),
        };
        if (address is not null)
        {
            fields["address"] = address;
        }

        return fields;
    }

    /// <summary>
    /// Identity suffixes override the session type. A status-feed JID is reported as Group whatever
    /// its session type.
    /// </summary>
    internal static MessengerConversationKind ClassifyConversationKind(string? jid, long sessionType)
    {
        // Identity suffixes are checked before the session type.
        if (jid?.EndsWith("@newsletter", StringComparison.OrdinalIgnoreCase) == true)
        {
            return MessengerConversationKind.Channel;
        }

        if (IsBroadcastList(jid))
        {
            return MessengerConversationKind.Group;
        }

        if (IsStatusFeed(jid))
        {
            return MessengerConversationKind.Group;
        }

        return IsGroup(jid, sessionType)
            ? MessengerConversationKind.Group
            : MessengerConversationKind.Direct;
    }

    private static string? WhatsAppAddress(string? jid)
    {
        if (string.IsNullOrWhiteSpace(jid)) return null;
        var value = jid.Trim();
        var at = value.IndexOf('@', StringComparison.Ordinal);
        // Without an '@' the domain is empty, so the check below is skipped.
        var domain = at >= 0 ? value[(at + 1)..] : string.Empty;
        // Address-shaped only when @s.whatsapp.net or @c.us; @lid, @g.us and @newsletter are
        // identities, not numbers.
        if (at >= 0 && !domain.Equals("s.whatsapp.net", StringComparison.OrdinalIgnoreCase)
                    && !domain.Equals("c.us", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A value with no '@' is taken as a bare number.
        var user = at >= 0 ? value[..at] : value;
        var device = user.IndexOf(':', StringComparison.Ordinal);
        if (device >= 0) user = user[..device];
        user = user.TrimStart('+');
        // E.164 numbers have at most 15 digits. Anything outside 5 to 15 ASCII digits is not
        // treated as a phone number.
        if (user.Length is < 5 or > 15 || !user.All(char.IsAsciiDigit)) return null;
        return "+" + user;
    }

    /// <summary>
    /// Group and newsletter identities name a conversation, not a person.
    /// </summary>
    private static bool IsConversationScopedJid(string? jid) =>
        jid?.EndsWith("@g.us", StringComparison.OrdinalIgnoreCase) == true
        || jid?.EndsWith("@newsletter", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Arm order decides the kind. Rows of GroupEventType with blank text and attachments skip the
    /// first attachment arm and go to the GroupEventType check first. Any row with a nonzero
    /// GroupEventType and no attachment becomes Event before the reply check. The view-once codes
    /// 38, 39 and 53 must stay Media to agree with ViewOnceLabel.
    /// </summary>
    private static TimelineEventKind ClassifyTimelineKind(WhatsAppMessengerAdapter.MessageRow row, int attachmentCount) =>
        row.MessageType switch
        {
            PollType => TimelineEventKind.Poll,
            CallType => TimelineEventKind.Call,
            0 or 7 => row.ParentMessageId is null ? TimelineEventKind.Message : TimelineEventKind.Reply,
            1 or 2 or 3 or 4 or 8 or 11 or 15 => TimelineEventKind.Attachment,
            5 => TimelineEventKind.SystemNotice,
            14 => TimelineEventKind.Deletion,
            38 or 39 or 53 => TimelineEventKind.Attachment,
            _ when attachmentCount > 0 && row.MessageType != GroupEventType && string.IsNullOrWhiteSpace(row.Text) => TimelineEventKind.Attachment,
            _ when row.GroupEventType != 0 => TimelineEventKind.SystemNotice,
            _ when attachmentCount > 0 && string.IsNullOrWhiteSpace(row.Text) => TimelineEventKind.Attachment,
            _ when row.ParentMessageId is not null => TimelineEventKind.Reply,
            _ when string.IsNullOrWhiteSpace(row.Text) && attachmentCount == 0 => TimelineEventKind.SystemNotice,
            _ => TimelineEventKind.Message,
        };

    // Phrases a group action as readable text so search and the summariser see "Alice made Bob an
    // admin" rather than nothing. Unknown subtypes fall back to a generic update line.
    private static string? DescribeSystemEvent(
        WhatsAppMessengerAdapter.MessageRow row,
        string? actor,
        Func<string, string> person)
    {
        var who = actor ?? "Someone";
        var text = DisplayText(row.Text, rejectEncodedPayload: true);
        // The subject is only set when the whole text is a participant identifier, and then only
        // in its resolved form.
        var subject = text is not null && IsJid(text) ? person(text) : null;
        // Only text starting with '{' is parsed. Non-object JSON comes back as null, so it is
        // never used as metadata.
        JsonElement? json = text is not null && text.StartsWith('{') ? ParseJson(text) : null;
        // The raw ZTEXT is only a safe fallback when it could be neither a participant identifier
        // nor the JSON payload rendered above — group JIDs and metadata blobs are local identifiers
        // and internal state and must not reach the conversation text or any export.
        var described = text is null || subject is not null || json is not null ? null : text;

        // Rows of SystemType get their own narrower phrasing and may produce no text at all.
        if (row.MessageType == SystemType)
        {
            return row.GroupEventType switch
            {
                2 when string.IsNullOrWhiteSpace(row.Text) => "Messages and calls are end-to-end encrypted",
                _ when subject is not null => "Update about " + subject,
                _ when actor is not null && row.MemberJid is not null => who + " updated the group",
                _ => null,
            };
        }

        // Code 12 quotes the text as a group name only when it is not all digits. Code 26 treats a
        // value of 0 or below as switching off; for example, 604800 gives "7 days".
        return row.GroupEventType switch
        {
            1 when described is not null => who + " changed the group name to “" + described + "”",
            1 => who + " changed the group name",
            2 when subject is not null => who + " added " + subject,
            3 => who + " left",
            4 => who + " changed the group icon",
            7 when subject is not null => who + " made " + subject + " an admin",
            9 when subject is not null => who + " removed " + subject,
            12 => described is not null && !described.All(char.IsAsciiDigit)
                ? who + " created the group “" + described + "”"
                : who + " created the group",
            15 => who + " joined",
            26 when described is not null && long.TryParse(described,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) =>
                seconds <= 0
                    ? who + " turned off disappearing messages"
                    : who + " turned on disappearing messages (" + DisappearingPeriod(seconds) + ")",
            56 when json is { } meta && JsonText(meta, "new_subject") is { } renamed =>
                JsonText(meta, "previous_subject") is { } previous
                    ? $"{who} changed the group name from “{previous}” to “{renamed}”"
                    : who + " changed the group name to “" + renamed + "”",
            _ when json is { } meta && JsonText(meta, "parent_group_name") is { } community
                => "Community “" + community + "”",
            _ when subject is not null => "Group update: " + who + ", " + subject,
            _ when actor is not null => who + " updated the group",
            _ => "Group update",
        };
    }

    // Expiration is stored in whole seconds; the common presets are named the way WhatsApp names
    // them. Other values read as minutes below an hour, hours below a day and whole days otherwise.
    private static string DisappearingPeriod(long seconds) => seconds switch
    {
        < 3600 => (seconds / 60) + " minutes",
        < 86400 => (seconds / 3600) + " hours",
        86400 => "24 hours",
        604800 => "7 days",
        7776000 => "90 days",
        _ => (seconds / 86400) + " days",
    };

    // A group participant reference is a bare participant identifier: never address-shaped,
    // never spaced.
    private static bool IsJid(string value) =>
        value.IndexOf('@', StringComparison.Ordinal) > 0 && !value.Contains(' ', StringComparison.Ordinal) &&
        (value.EndsWith("@s.whatsapp.net", StringComparison.OrdinalIgnoreCase)
         || value.EndsWith("@lid", StringComparison.OrdinalIgnoreCase)
         || value.EndsWith("@c.us", StringComparison.OrdinalIgnoreCase));

    private static JsonElement? ParseJson(string text)
    {
        try
        {
            // MaxDepth 16 rejects deeper payloads as malformed. Clone is required because the
            // document's memory is released at the end of the using.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is reported as null rather than propagated, so one bad row cannot
            // stop rendering.
            return null;
        }
    }

    // Trimmed, non-whitespace string property or null — the native metadata blobs ZTEXT carries.
    private static string? JsonText(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String
        && child.GetString() is { } text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;

    // Always substitutable: an unresolvable participant identifier must never reach the
    // conversation text, event copy or any export.
    private string ResolvePerson(string jid, IReadOnlyDictionary<string, string>? namedPeople) =>
        ResolvePersonName(jid, namedPeople) ?? WhatsAppAddress(jid) ?? "someone";

    // Null when no source could name the participant; the caller then drops the subject instead
    // of substituting a generated phrase (evidence silence beats invented text).
    private string? ResolvePersonName(string jid, IReadOnlyDictionary<string, string>? namedPeople) =>
        _contactNames.Resolve(jid)
        ?? (WhatsAppAddress(jid) is { } address ? _addressBook?.ResolveName(address) : null)
        ?? namedPeople?.GetValueOrDefault(jid);

    private async Task<IReadOnlyDictionary<string, string>> LoadNamedPeopleAsync(
        long chatId,
        IReadOnlyList<WhatsAppMessengerAdapter.MessageRow> rows,
        IEnumerable<string> reactors,
        CancellationToken cancellationToken)
    {
        // Only the participant references the rendered events actually mention, bounded to a few
        // hundred — no unbounded scan and no guessing beyond evidence already in the store.
        var wanted = rows
            .Where(static row => row.MessageType is GroupEventType or SystemType)
            .Select(static row => row.Text?.Trim())
            .Where(static text => text is not null && IsJid(text))
            .Concat(reactors)
            .Distinct(StringComparer.Ordinal)
            .Take(400)
            .ToArray();
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // An empty IN () list is invalid SQL, so nothing is queried when no participant is wanted.
        if (wanted.Length == 0) return names;

        using var command = _database.Connection.CreateCommand();
        // A single statement holds at most 400 JID parameters plus $chat, because of the Take
        // above.
        var parameters = wanted.Select((_, index) => "$jid" + index.ToString(CultureInfo.InvariantCulture)).ToArray();
        for (var index = 0; index < wanted.Length; index++)
        {
            command.Parameters.AddWithValue(parameters[index], wanted[index]);
        }

        // $chat limits roster matches to this chat's members. Push names are account-wide, so they
        // are not filtered by chat.
        command.Parameters.AddWithValue("$chat", chatId);
        // Roster rows are tagged 0 and push-name rows 1, so a roster contact name outranks a
        // push-name, which in turn outranks a roster first name, whatever the row order.
        var rosterSelect = _hasGroupMembers
            ? $"""
              SELECT ZMEMBERJID, ZCONTACTNAME, ZFIRSTNAME, 0 FROM ZWAGROUPMEMBER
              WHERE ZCHATSESSION = $chat AND ZMEMBERJID IN ({string.Join(", ", parameters)})
              UNION ALL
              """
            : string.Empty;
        // Every tier is a persisted WhatsApp field; when no source names a participant the event
        // keeps the placeholder rather than inventing a name.
        command.CommandText = $"""
            {rosterSelect}
            SELECT ZJID, ZPUSHNAME, NULL, 1 FROM ZWAPROFILEPUSHNAME
            WHERE ZJID IN ({string.Join(", ", parameters)});
            """;
        var pushNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var firstNames = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Keys are trimmed, so callers must look up trimmed JIDs.
            var jid = reader.GetString(0).Trim();
            // A non-string column value reads as null here rather than throwing.
            var display = DisplayText(reader.IsDBNull(1) ? null : reader.GetValue(1) as string, rejectEncodedPayload: true);
            var first = DisplayText(reader.IsDBNull(2) ? null : reader.GetValue(2) as string, rejectEncodedPayload: true);
            // A roster row without a contact name falls to the first-name tier. Only the first
            // usable value per JID survives in each tier.
            if (reader.GetInt64(3) == 0)
            {
                if (display is not null) names.TryAdd(jid, display);
                else if (first is not null) firstNames.TryAdd(jid, first);
            }
            else if (display is not null)
            {
                pushNames.TryAdd(jid, display);
            }
        }

        // Push-names are merged only after every roster row is read, so a roster contact name is
        // never displaced regardless of read order.
        foreach (var (key, value) in pushNames) names.TryAdd(key, value);
        foreach (var (key, value) in firstNames) names.TryAdd(key, value);
        return names;
    }
}
