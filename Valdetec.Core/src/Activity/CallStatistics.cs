namespace Valdetec.Core.Activity;

/// <summary>Summary of FaceTime/phone call activity.</summary>
public sealed record CallStatistics(
    long Total,
    long Incoming,
    long Outgoing,
    long Missed,
    long Answered,
    double TotalSeconds,
    double LongestSeconds,
    long Phone,
    long FaceTime,
    long OtherApps,
    IReadOnlyList<ActivityRanked> MostCalled,
    DateTimeOffset? First,
    DateTimeOffset? Last);
