using System.Net;

namespace Valdetec.Desktop.Services;

/// <summary>An icloud.com sign-in: the browser's cookie jar and the user agent
/// that goes with it.</summary>
public sealed record ICloudSignInResult(IReadOnlyList<Cookie> Cookies, string UserAgent);

public sealed record ICloudSyncChanged(string BackupRoot);

public sealed record ICloudKeptBackup(string Root, string Name);

public sealed record ICloudFetchRecorded(string BackupRoot);

/// <summary>
/// When is a DateTimeOffset, so the recorded time keeps its offset.
/// </summary>
public sealed record ICloudFetchRecord(string Folder, int Originals, DateTimeOffset When);
