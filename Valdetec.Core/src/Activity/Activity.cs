namespace Valdetec.Core.Activity;

/// The named sets. A set is a byte; writing the union by hand at every call site would mean
/// remembering which kinds count as "people", and getting one wrong in a query that nothing
/// else checks.
public static class ActivityKinds
{
    /// <summary>
    /// Must equal the length of All, and every kind's ordinal must stay below 8 so that its bit
    /// fits in the byte-sized set.
    /// </summary>
    public const int Count = 7;

    /// Kinds that involve other people: messages, messenger chats, calls and voicemail.
    public const ActivityKindSet WithPeople =
        ActivityKindSet.Message | ActivityKindSet.Messenger
        | ActivityKindSet.Call | ActivityKindSet.Voicemail;

    /// <summary>
    /// Shifts 1 left by the kind's ordinal, so ordinal 4 gives bit 16. An ordinal of 8 or more
    /// would not fit in a byte set.
    /// </summary>
    public static ActivityKindSet Only(ActivityKind kind) => (ActivityKindSet)(1 << (byte) kind);

    /// <summary>
    /// The empty set has no kind.
    /// </summary>
    public static bool Has(this ActivityKindSet set, ActivityKind kind) => (set & Only(kind)) != 0;

    /// In ordinal order — which is display order and sort order.
    public static IReadOnlyList<ActivityKind> All { get; } =
    [
        ActivityKind.Message, ActivityKind.Messenger, ActivityKind.Call, ActivityKind.Voicemail,
        ActivityKind.Photo, ActivityKind.Note, ActivityKind.WebVisit,
    ];
}

/// One row of activity.
/// Uniform over everything you can do with your phone — texts, calls, photos, notes, searches —
/// so every view walks one list instead of one per source.
public readonly record struct ActivityEvent(
    long UtcTicks,
    long SourceId,    // the row id in the source it was read from
    int Day,          // local calendar day
    int Person,       // -1 when unknown
    int Conversation, // -1 when not a conversation
    int Text,         // searchable body, -1 when none
    ActivityKind Kind,
    ActivityDirection Direction,
    ActivityTraits Traits,
    byte Source)      // index into the store's name table
{
    /// <summary>
    /// Tests for any overlap, so passing several flags at once is true when at least one of them is
    /// set, not all.
    /// </summary>
    public bool Is(ActivityTraits flag) => (Traits & flag) != 0;
}

/// A speaker in the message stream.
/// <para>Key is the merge identity.</para>
public sealed record ActivityPerson(
    string Key,
    string? Name,
    IReadOnlyList<string> Handles,
    long? ContactId);

/// A thread with its App and source id. App is null for
/// phone-native SMS/calls where the kind already says so.
public sealed record ActivityConversation(
    Messaging.MessengerAppId? App,
    string SourceId,
    string? Title,
    bool IsGroup,
    int Person); // -1 when unknown

/// Maps to kind + optional messenger app — the durable part of a source identity.
public readonly record struct ActivitySource(
    ActivityKind Kind,
    Messaging.MessengerAppId? App = null);

public sealed record ActivitySourceStatus(
    ActivitySource Source,
    string Title,
    ActivitySourceState State,
    long Count = 0,
    long Undated = 0,
    string? Problem = null,
    Exception? Error = null)
{
    /// <summary>
    /// Any state other than these three counts as unsettled.
    /// </summary>
    public bool IsSettled => State is ActivitySourceState.Unavailable or ActivitySourceState.Read or ActivitySourceState.Failed;
}

/// How an event's counterparty is identified.
public abstract record ActivityTarget;
