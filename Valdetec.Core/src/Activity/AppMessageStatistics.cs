using Valdetec.Core.Messaging;

namespace Valdetec.Core.Activity;

/// <summary>Activity totals for one supported messenger app.</summary>
public sealed record AppMessageStatistics(
    MessengerAppId App,
    string Name,
    long Total,
    long Sent,
    long Received,
    int Conversations,
    DateTimeOffset? First,
    DateTimeOffset? Last);
