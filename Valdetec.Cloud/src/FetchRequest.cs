namespace Valdetec.Cloud;

/// <summary>One file asked of the service: the item it belongs to, its name, when it was taken, and the checksum expected, if any.</summary>
internal sealed record FetchRequest(
    string ItemName,
    string FileName,
    DateTimeOffset? Taken,
    string? ExpectedChecksum = null);
