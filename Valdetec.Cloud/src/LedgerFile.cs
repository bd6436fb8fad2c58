namespace Valdetec.Cloud;

/// <summary>A recorded file that is still in place with its recorded length.</summary>
sealed record LedgerFile(string RelativePath, string FullPath, long Bytes, DateTimeOffset? Fetched);
