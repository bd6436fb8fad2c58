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
/// What reading a backup said was missing: the originals it lacks, and how many of them carry no
/// iCloud name, so they cannot be asked for.
/// </summary>
internal sealed record BackupGapsResult(IReadOnlyList<MissingOriginal> Missing, int WithoutItemName);
