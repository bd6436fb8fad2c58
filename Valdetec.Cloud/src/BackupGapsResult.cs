namespace Valdetec.Cloud;

/// <summary>
/// One photo or video whose original a backup lacks: its row in the backup's photo library, the
/// name iCloud knows it by when the backup recorded one, and what the backup says of the file.
/// </summary>
internal sealed record MissingOriginal(
	long LocalId,
	string? ItemName,
	string FileName,
	DateTimeOffset? Taken,
	string? Checksum,
	bool IsVideo);

/// <summary>
/// What reading a backup said of its photo library: the originals it lacks, how many of them carry
/// no iCloud name, so they cannot be asked for, and how many originals it holds.
/// </summary>
internal sealed record BackupGapsResult(IReadOnlyList<MissingOriginal> Missing, int WithoutItemName, long InBackup);
