namespace Valdetec.Core.Backups;

/// <summary>
/// A backup folder that could not be read, with the reason why, so the
/// UI can show e.g. "MyPhone (format not yet supported)" rather than
/// silently hiding the backup.
/// </summary>
public sealed record SkippedFolder(string Path, string Reason);
