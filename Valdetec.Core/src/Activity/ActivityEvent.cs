namespace Valdetec.Core.Activity;

using Valdetec.Core.Messaging;

/// <summary>A message from an app backup, by chat and row id.</summary>
public sealed record MessageTarget(
    long ChatRowId,
    long RowId,
    string ConversationTitle,
    DateTimeOffset When,
    bool IsFromMe,
    string Text
) : ActivityTarget;

/// <summary>One message of a messaging-app conversation.</summary>
public sealed record MessengerTarget(
    MessengerAppId App,
    string ConversationId,
    string EventId,
    DateTimeOffset When,
    string Sender,
    bool IsFromOwner,
    string Text
) : ActivityTarget;

/// <summary>A phone record by its kind and index within that kind.</summary>
public sealed record RecordTarget(ActivityKind Kind, int Index) : ActivityTarget;

/// <summary>One photo.</summary>
public sealed record PhotoTarget(long AssetId, DateTimeOffset Taken, string FileName) : ActivityTarget;

/// <summary>
/// One row of the activity timeline.
/// </summary>
public sealed record ActivityEntry(
    int Index,
    ActivityEvent Event,
    DateTimeOffset When,
    string Title,
    string Text,
    string Detail,
    string Who,
    string Conversation,
    string App
);
