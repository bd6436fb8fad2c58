namespace Valdetec.Cloud;

/// <summary>
/// An iCloud account, the address of its photo service and its flags.
/// </summary>
sealed record CloudAccount(string AccountId, Uri PhotoService, IReadOnlyList<string> Flags);
