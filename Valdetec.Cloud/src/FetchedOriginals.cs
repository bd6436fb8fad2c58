using System.IO;

namespace Valdetec.Cloud;

/// <summary>
/// A missing item from a backup gap answer that a fetch ledger records as already fetched.
/// </summary>
/// <remarks>
/// Descriptive, never a verdict: a ledger entry says the original was fetched and saved, not that the file is
/// still at that path today.
/// </remarks>
internal sealed record FetchedOriginal(
	long LocalId,
	string ItemName,
	string Path,
	string Folder,
	long Bytes,
	DateTimeOffset? Fetched,
	bool IsVideo,
	string? LivePhotoVideoPath = null,
	bool VideoMissing = false);

/// <summary>
/// The fetched records attached to a <see cref="BackupGapsResult.Missing"/> list, keyed by each item's local
/// identifier and found in the ledgers by item name.
/// </summary>
internal sealed class FetchedOriginals
{
	private readonly Dictionary<long, FetchedOriginal> _byId;

	private FetchedOriginals(Dictionary<long, FetchedOriginal> byId, int missing, IReadOnlyList<string> folders)
	{
		_byId = byId;
		Missing = missing;
		Folders = folders;
	}

	/// <summary>No fetched record of any kind.</summary>
	public static FetchedOriginals None { get; } = new(new Dictionary<long, FetchedOriginal>(), missing: 0, Array.Empty<string>());

	/// <summary>How many items the backup gap answer said were missing.</summary>
	public int Missing { get; }

	/// <summary>Missing items that a ledger records as fetched.</summary>
	public int Count => _byId.Count;

	/// <summary>Fetched items that are videos.</summary>
	public int Videos => _byId.Values.Count(original => original.IsVideo);

	/// <summary>Missing items no ledger records.</summary>
	public int NotFetched => Math.Max(0, Missing - Count);

	/// <summary>Total size of the fetched originals.</summary>
	public long Bytes => _byId.Values.Sum(original => original.Bytes);

	/// <summary>The folders that supplied a match, the one with the most matches first.</summary>
	public IReadOnlyList<string> Folders { get; }

	/// <summary>The latest fetch time among the matched items, if any is known.</summary>
	public DateTimeOffset? LastFetched => _byId.Values.Max(original => original.Fetched);

	public FetchedOriginal? Find(long localId) => _byId.TryGetValue(localId, out var original) ? original : null;

	public bool Contains(long localId) => _byId.ContainsKey(localId);

	/// <summary>Joins every fetch folder&#39;s ledger against the gap answer.</summary>
	/// <param name="gaps">What reading the backup said was missing.</param>
	/// <param name="folders">The fetch folders, the preferred one first.</param>
	public static FetchedOriginals Match(BackupGapsResult gaps, IEnumerable<string> folders)
	{
		ArgumentNullException.ThrowIfNull(gaps);
		ArgumentNullException.ThrowIfNull(folders);

		var ledgers = new List<(string Folder, FetchLedger Ledger)>();
		// Folders repeated with different case are read once, keeping the first position so the
		// preference order holds.
		foreach (var folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				// A relative path or a folder without a ledger file is skipped rather than read.
				if (!Path.IsPathFullyQualified(folder) || !File.Exists(Path.Combine(folder, "Fetched from iCloud.jsonl")))
				{
					continue;
				}

				var ledger = FetchLedger.Load(folder);
				// An empty ledger adds nothing, so its folder never competes for items or appears
				// in Folders.
				if (ledger.Count > 0)
				{
					// Stored as a full path without a trailing separator, the form reported in
					// each match's Folder.
					ledgers.Add((Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)), ledger));
				}
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
			{
				// A folder someone deleted or pointed anywhere unreadable is no fetched record at all.
			}
		}

		if (ledgers.Count == 0)
		{
			// Missing still carries the gap count, so NotFetched reports every item as not
			// fetched.
			return new FetchedOriginals(new Dictionary<long, FetchedOriginal>(), gaps.Missing.Count, Array.Empty<string>());
		}

		// The first folder whose ledger knows an item wins, in the order given.
		var by = new Dictionary<long, FetchedOriginal>();
		var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var missing in gaps.Missing)
		{
			// Ledgers are searched by name, so an item without one stays not fetched.
			if (missing.ItemName is not string name)
			{
				continue;
			}

			foreach (var (folder, ledger) in ledgers)
			{
				var file = ledger.Locate(name);
				if (file is null)
				{
					continue;
				}

				// The video behind a Live Photo is recorded under the photo's name with a video suffix.
				var video = missing.IsVideo ? null : ledger.Locate(name + "#video")?.FullPath;

				// The ledger knew of a video for this photo but holds no fetched copy of it.
				var missingVideoInCloud = !missing.IsVideo && video is null && ledger.HadVideo(name);

				by[missing.LocalId] = new FetchedOriginal(
					missing.LocalId,
					name,
					file.FullPath,
					folder,
					file.Bytes,
					file.Fetched,
					missing.IsVideo,
					LivePhotoVideoPath: video,
					VideoMissing: missingVideoInCloud);

				counts[folder] = counts.GetValueOrDefault(folder) + 1;
				// Stopping here keeps the first folder's record and counts the item against one
				// folder only.
				break;
			}
		}

		// Busiest folder first: with 3 matches in one folder and 5 in another, the second is
		// listed first.
		var byUse = counts.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).ToArray();
		return new FetchedOriginals(by, gaps.Missing.Count, byUse);
	}
}
