using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Cloud;
using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>What one backup's own iCloud fetches raised a library's copied<br/>
/// total to, and what that means.</summary>
/// <param name="Count">Originals fetched into the folders this PC writes into</param>
/// <param name="Videos">Of <paramref name="Count"/>, how many are videos</param>
/// <param name="Folders">Their full paths, for "in E:\iCloud Photos"</param>
/// <param name="LastFetched">When the newest of them was written</param>
public sealed record ICloudFillSummary(
	long Count, long Videos, IReadOnlyList<string> Folders, DateTimeOffset? LastFetched);

/// <summary>
/// The one copy of the iCloud fetches a backup has made, and everything shown from it -
/// the Copied row's "of which from iCloud", the storyline, and a photo's fetched
/// original. The record is re-read whenever a fetch is recorded, so what is shown
/// follows the record; this only describes fetches and never connects to iCloud.
/// </summary>
internal sealed partial class ICloudSessionFill : ObservableObject
{
	private readonly BackupSession _session;
	private readonly ICloudPhotos _icloud;
	private readonly SessionWorkScope _work;
	private readonly Lock _gate = new();
	private Task<BackupGapsResult>? _gaps;
	private Task? _refreshing;
	// Another record appeared while a read was reading: one more pass, so that what is
	// shown is what is recorded when the last pass ends
	private bool _again;


	public ICloudSessionFill(BackupSession session, ICloudPhotos icloud, SessionWorkScope? work)
	{
		ArgumentNullException.ThrowIfNull(session);
		ArgumentNullException.ThrowIfNull(icloud);
		_session = session;
		_icloud = icloud;
		_work = work;

		Root = ICloudPhotos.Key(session.Descriptor.Location.Root);
		// A fetch recorded while this is open reaches the copied total at once. The record
		// is re-read rather than trusted from the message, because the fetch need not have
		// been for this backup.
		WeakReferenceMessenger.Default.Register<ICloudSessionFill, ICloudFetchRecorded>(
			this,
			static (recipient, _) => recipient.RefreshLater());
	}

	private void RefreshLater() { RefreshAsync(); }

	/// <summary>The backup's directory, in <see cref="ICloudPhotos.Key"/>'s form</summary>
	public string Root { get; }

	/// <summary>
	/// What iCloud holds here: this backup's recorded fetches, 0 until <see cref="EnsureKnownAsync"/>
	/// or <see cref="RefreshAsync"/> has read them. <see cref="Summary"/> is what is
	/// shown; <see cref="FetchedOriginals.Find"/> names a photo.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Summary))]
	public partial FetchedOriginals Fetched { get; private set; } = FetchedOriginals.None;

	/// <summary>
	/// Whether the question has been asked yet - until then <see cref="Fetched"/> is 0
	/// for want of an answer, not because nothing was fetched.
	/// </summary>
	public bool IsKnown { get; private set; }

	/// <summary>
	/// The local copy of <paramref name="asset"/> that was fetched from iCloud, or null
	/// for an untouched one.
	/// </summary>
	public FetchedOriginal? Find(PhotoAsset asset) =>
		// A recovery has no fetch of its own
		asset is null || asset.Recovery is not null ? null : Fetched.Find(asset.Id);

	/// <summary>What the Copied row and the storyline say, or null when nothing was fetched</summary>
	public ICloudFillSummary? Summary => Fetched.Count == 0 ? null : new(Fetched.Count, Fetched.Videos, Fetched.Folders, Fetched.LastFetched);

	/// <summary>Whatever pass is running, or a completed one - what a test waits on</summary>
	internal Task Refreshing => _refreshing ?? Task.CompletedTask;

	// Shared, like the badge count's read: the Fill card and the storyline each need the
	// same comparison, and must not each start one against the backup's trees
	public Task<BackupGapsResult> GapsAsync()
	{
		// GapsAsync is reached from a refresh pass and from the UI, so the check and the
		// assignment of _gaps happen under one lock.
		using var gate = _gate.EnterScope();
		// A running or successful comparison is shared; a failed or cancelled one is
		// started again
		if (_gaps is null or { IsCompletedSuccessfully: false, IsCompleted: true })
			_gaps = ReadGapsAsync();
		return _gaps;
	}

	/// <summary>
	/// Reads once, for whichever of the iCloud card or the storyline asks first, and
	/// shares that pass with the other.
	/// </summary>
	public Task EnsureKnownAsync() => _refreshing ?? RefreshAsync();

	public Task RefreshAsync()
	{
		// One read at a time: the route where a fetch reaches the badge count raises this
		// for every file - start one per file and they become hundreds of comparisons of
		// two whole trees in flight together, for no more information than one of them
		// gives
		var reading = _refreshing;
		// A pass is still running, so this only asks it to loop once more. Callers get the same
		// task and wait for that extra pass too.
		if (reading is not null and { IsCompleted: false })
		{
			_again = true;
			return reading;
		}
		// The first call, or one after the last pass ended, starts a new pass.
		return _refreshing = RefreshCoreAsync();
	}

	private async Task RefreshCoreAsync()
	{
		do
		{
			// Cleared before reading, so a record that arrives during this pass is not lost. It
			// sets the flag again and the loop reads once more.
			_again = false;
			// Read again on every pass because a newly recorded fetch may have written into a
			// folder not seen before.
			var folders = _icloud.FoldersFor(Root);
			// Waits on the shared comparison, which stays cached once it succeeds, so a repeat
			// pass redoes only the cheap match against the folders. Resuming on the captured
			// context means Fetched is set and _again is read where the pass began.
			var gaps = await GapsAsync().ConfigureAwait(true);
			// Matching against every gap is kept off the caller's thread, like the comparison
			// itself.
			var fetched = await Task.Run(() => FetchedOriginals.Match(gaps, folders)).ConfigureAwait(true);
			Fetched = fetched;
			// Set after Fetched, so once IsKnown reads true, Fetched holds the answer.
			IsKnown = true;
		}
		while (_again);
	}

	/// <summary>This backup's folders with iCloud's record - what "Copied from iCloud" means</summary>
	private async Task<BackupGapsResult> ReadGapsAsync()
	{
		// The lease is held until the comparison ends, because the using spans the await below. A
		// null lease means the scope is closing, and the throw leaves a cancelled task that
		// GapsAsync starts again on the next call.
		using var lease = _work?.TryEnter();
		if (_work is not null && lease is null)
			throw new OperationCanceledException("The backup is closing.");
		// Without a work scope, nothing can cancel the comparison.
		var token = _work?.CancellationToken ?? CancellationToken.None;
		// A whole-library comparison of two trees: off the caller's thread, because the
		// Fill card and a storyline tile await it
		return await Task.Run(() => BackupGaps.FindAsync(_session, null, token), token)
			.ConfigureAwait(false);
	}

	/// <summary>Whether a folder holds iCloud's record of its fetches</summary>
	private static bool HasRecord(string folder)
	{
		// A relative path would be resolved against the current directory, so it is refused
		// outright. An unreadable path counts as having no record.
		try { return Path.IsPathFullyQualified(folder) && File.Exists(Path.Combine(folder, "Fetched from iCloud.jsonl")); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
	}
}

/// <summary>How a fill's copied total reads, and what it means</summary>
public static class ICloudFillText
{

	/// <summary>
	/// "250 of 250 photos and videos are saved in full: 133 in this backup and 117
	/// fetched from iCloud" - or "all" when the fills close the library entirely.
	/// </summary>
	public static string Headline(PhotoLibraryCompleteness completeness, long fromICloud)
	{
		ArgumentNullException.ThrowIfNull(completeness);
		var culture = CultureInfo.CurrentCulture;

		// This can pass Total. For example, 140 saved plus 117 fetched gives 257, which is at
		// least 250, so the "All" wording is used.
		var within = completeness.SavedInFull + fromICloud;
		// N0 applies the current culture's grouping, so 1234 reads "1,234" in English.
		var inFull = $"{completeness.SavedInFull.ToString("N0", culture)} in this backup and {fromICloud.ToString("N0", culture)} fetched from iCloud";

		if (within >= completeness.Total)
		{
			// What the iPhone keeps elsewhere is excluded from that total: "all", full
			// stop, would have this page promise what no number of fills can deliver
			return completeness.KeptElsewhere != 0
				? $"All {completeness.Total.ToString("N0", culture)} photos and videos in the iPhone's camera roll are saved in full: {inFull}."
				: $"All {completeness.Total.ToString("N0", culture)} photos and videos in the iPhone's library are saved in full: {inFull}.";
		}

		return $"{within.ToString("N0", culture)} of {completeness.Total.ToString("N0", culture)} photos and videos are saved in full: {inFull}.";
	}

	/// <summary>"in E:\Photos, and Photos shows it with an iCloud label" and the rest</summary>
	public static string Explanation(PhotoLibraryCompleteness completeness, ICloudFillSummary fill, long fromICloud)
	{
		ArgumentNullException.ThrowIfNull(completeness);
		ArgumentNullException.ThrowIfNull(fill);
		var culture = CultureInfo.CurrentCulture;

		var sentences = new List<string>();

		sentences.Add($"The {fromICloud.ToString("N0", culture)} from iCloud {(fromICloud == 1 ? "is" : "are")} in {Folders(fill.Folders, culture)}, " +
			$"and Photos shows {(fromICloud == 1 ? "it" : "them")} with an iCloud label.");

		// Clamped at zero. With NotInBackup 120 and 117 fetched, 3 are still pending; with 130
		// fetched, 0 are pending rather than -10.
		var pending = Math.Max(0, completeness.NotInBackup - fromICloud);
		if (pending > 0)
		{
			// True only for exactly one, which picks the singular wording.
			var single = pending == 1;
			sentences.Add($"{pending.ToString("N0", culture)} {(single ? "is still only a small copy" : "are still only small copies")} here, with the original in iCloud: " +
				$"don't delete {(single ? "it" : "them")} from the iPhone yet.");
		}

		if (completeness.Unreadable > 0)
		{
			// True only for exactly one, which picks the singular wording.
			var single = completeness.Unreadable == 1;
			sentences.Add($"{completeness.Unreadable.ToString("N0", culture)} {(single ? "is" : "are")} listed in this backup but cannot be read from it: " +
				"the file is missing from the backup folder, damaged, or locked to the original iPhone. Check this backup, on the Overview, says which.");
		}

		if (completeness.NeverInBackups > 0)
		{
			// True only for exactly one, which picks the singular wording.
			var single = completeness.NeverInBackups == 1;
			var noun = single ? "item" : "items";
			var verb = single ? "is" : "are";
			sentences.Add($"{completeness.NeverInBackups.ToString("N0", culture)} other {noun} that Photos shows {verb} not in this backup " +
				$"({string.Join(", ", Sources(completeness, culture))}). iPhone backups never include these, so do not count on this backup for {(single ? "it" : "them")}.");
		}

		// Copies other people sent, which never belong to the iPhone's photo library at all:
		// they are out of scope for the iPhone rather than merely unreached, which the
		// copied total has to say too
		if (completeness.FromSharedWithYou > 0)
		{
			var single = completeness.FromSharedWithYou == 1;
			sentences.Add($"{completeness.FromSharedWithYou.ToString("N0", culture)} more {(single ? "item" : "items")} that Photos shows {(single ? "was" : "were")} shared with you by other people. " +
				$"{(single ? "It is" : "They are")} not part of the iPhone's own photo library, so {(single ? "it is" : "they are")} not counted above.");
		}

		return string.Join(" ", sentences);
	}

	/// <summary>"E:\Photos", "E:\Photos and D:\Videos", "E:\Photos and 3 other folders"</summary>
	public static string Folders(IReadOnlyList<string> folders, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(folders);
		// From three folders up, the remainder is at least 2, so "other folders" is always plural.
		// With 3 folders it reads "E:\Photos and 2 other folders".
		return folders.Count switch
		{
			0 => "a folder on this PC",
			1 => folders[0],
			2 => folders[0] + " and " + folders[1],
			_ => $"{folders[0]} and {(folders.Count - 1).ToString("N0", culture)} other folders"
		};
	}

	/// <summary>
	/// Only sources with a nonzero count are listed.
	/// </summary>
	private static IEnumerable<string> Sources(PhotoLibraryCompleteness c, CultureInfo culture)
	{
		if (c.FromPhotoStream > 0) yield return $"{c.FromPhotoStream.ToString("N0", culture)} from My Photo Stream";
		if (c.FromSharedAlbums > 0) yield return $"{c.FromSharedAlbums.ToString("N0", culture)} from shared albums";
		if (c.SyncedFromComputer > 0) yield return $"{c.SyncedFromComputer.ToString("N0", culture)} synced from a computer";
	}
}

/// <summary>Where a backup's fetched photos go, as chosen by the user</summary>
public sealed partial class ICloudFolderViewModel : ViewModelBase
{
	private readonly Func<Task<string?>> _pickFolder;
	private readonly Func<string, long?> _freeSpace;
	private readonly Action<string> _chosen;

	public ICloudFolderViewModel(
		string folder,
		Func<Task<string?>> pickFolder,
		Action<string> chosen,
		Func<string, long?>? freeSpace = null)
	{
		ArgumentNullException.ThrowIfNull(pickFolder);
		ArgumentNullException.ThrowIfNull(chosen);
		_pickFolder = pickFolder;
		_chosen = chosen;
		_freeSpace = freeSpace ?? FreeSpaceOf;

		Folder = folder;
	}

	/// <summary>
	/// Every property listed below is derived from Folder, so bindings refresh them whenever it
	/// changes.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SpaceText), nameof(Problem), nameof(SyncWarning),
		nameof(HasSyncWarning), nameof(IsUsable))]
	public partial string Folder { get; set; }

	/// <summary>"382 GB free on that drive", or null when the choice on offer is not a drive</summary>
	public string? SpaceText => IsUsable && _freeSpace(Folder) is { } free
		? $"{SizeFormat.Bytes(free)} free on that drive"
		: null;

	/// <summary>Why the choice cannot be used - null when it can</summary>
	public string? Problem
	{
		get
		{
			// Checked first, so an empty or blank path gets this message rather than the "whole
			// folder path" one.
			if (string.IsNullOrWhiteSpace(Folder)) return "Choose a folder.";
			return Path.IsPathFullyQualified(Folder)
				? null
				: @"Choose a whole folder path, such as D:\iCloud Photos.";
		}
	}

	/// <summary>Whether <see cref="Folder"/> may be used</summary>
	public bool IsUsable => Problem is null;

	/// <summary>
	/// A warning that the folder lies inside a sync service's folder, so everything saved
	/// there is uploaded too - or null when it does not.
	/// </summary>
	public string? SyncWarning
	{
		get
		{
			// Asked afresh on each read, and HasSyncWarning reads it again.
			var service = SyncedFolders.Describe(Folder);
			if (service is null) return null;
			return $"This folder is inside {service}, so everything saved here is uploaded to {service} too.";
		}
	}

	/// <summary>Whether <see cref="SyncWarning"/> has anything to say</summary>
	public bool HasSyncWarning => SyncWarning is not null;

	[RelayCommand]
	private async Task ChangeAsync()
	{
		var chosen = await _pickFolder();
		// A cancelled picker returns null or an empty string, and a relative path is refused. In
		// both cases Folder stays as it was and _chosen is not called.
		if (chosen is not { Length: > 0 } || !Path.IsPathFullyQualified(chosen)) return;

		// GetFullPath resolves "." and ".." segments. Trimming makes "D:\Photos\" and "D:\Photos"
		// store the same, while a bare root such as "D:\" keeps its separator.
		Folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosen));
		// Called after Folder is set, so the callback receives the normalized path.
		_chosen(Folder);
	}

	/// <summary>Free space where the drive can answer it - an OS question asked here, not on every render</summary>
	private static long? FreeSpaceOf(string folder)
	{
		try
		{
			if (!Path.IsPathFullyQualified(folder))
				return null;

			var root = Path.GetPathRoot(folder);
			// A drive that is not ready throws IOException, and a root DriveInfo rejects throws
			// ArgumentException. The catch turns both into null, and SpaceText then shows nothing.
			return root is { Length: > 0 } ? new DriveInfo(root).AvailableFreeSpace : null;
		}
		catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}
}
