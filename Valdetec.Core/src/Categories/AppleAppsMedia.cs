/*
 * Asset, calendar and repeat-frequency kinds; Subscription, Suggestions and Unknown are aliases
 * equal to Subscribed, FoundInApps and Other.
 */
using Valdetec.Core.Backups;

namespace Valdetec.Core.Categories;

public enum AssetKind
{
    Photo,
    Video,
}

public enum CalendarKind
{
    Local,
    Synced,
    Exchange,
    Subscribed,
    Birthdays,
    FoundInApps,
    Other,
    /// <summary>An account-backed calendar.</summary>
    Account,
    TaskList,
    Subscription = Subscribed,
    Suggestions = FoundInApps,
    Unknown = Other,
}

public enum CalendarFrequency
{
    Daily,
    Weekly,
    Monthly,
    Yearly,
}
