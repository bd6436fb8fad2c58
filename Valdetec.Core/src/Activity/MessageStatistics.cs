namespace Valdetec.Core.Activity;

/// <summary>
/// Message stats read off the activity log rather than off the message rows: the dates sit on the
/// event already, nothing decrypts, and the protobuf bodies are never parsed. Reactions,
/// heart-eyes and the other tapback glyphs are excluded, the same way WhatsApp's own "N messages"
/// summary counts real messages only.
/// </summary>
public sealed record MessageStatistics
(
    long                          Total,
    long                          Sent,
    long                          Received,
    long                          Notices,
    long                          IMessage,
    long                          Sms,
    long                          Rcs,
    int                           OneToOneConversations,
    int                           GroupConversations,
    IReadOnlyList<ActivityRanked> TopConversations,
    DayOfWeek?                    BusiestWeekday,
    int?                          BusiestHour,
    DateOnly?                     BusiestDate,
    long                          BusiestDateCount,
    double                        AveragePerDay,
    DateTimeOffset?               First,
    DateTimeOffset?               Last
)
{
    /// <summary>
    /// Derived on each read rather than stored, so it always matches the two counts: 12 one-to-one
    /// and 3 group conversations give 15.
    /// </summary>
    public int Conversations => OneToOneConversations + GroupConversations;
}
