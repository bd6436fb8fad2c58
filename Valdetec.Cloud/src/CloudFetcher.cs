using Valdetec.Core;
using System.Collections.Generic;
using System.Linq;

namespace Valdetec.Cloud;

/// <summary>
/// Progress through a fetch, so the interface can say where a long save has got
/// to rather than sitting still for a library's worth of images.
/// </summary>
internal sealed record FetchProgress(int Done, int Total, long BytesSaved, string Current);

/// <summary>What came of a fetch: what was saved, and what it cost in time and space.</summary>
internal sealed class FetchResult
{
    public List<FetchedFile> Files { get; } = new();
    public int NotAttempted { get; set; }

    public long BytesSaved { get; set; }
    /// <summary>
    /// Video counts are set directly rather than worked out from Files, so they change only when
    /// set.
    /// </summary>
    public int VideosSaved { get; set; }
    public int VideosAlreadyThere { get; set; }
    public int VideosFailed { get; set; }

    public List<FetchedFile> VideoProblems { get; } = new();
    public int Resumed { get; set; }
    public int AddressesRenewed { get; set; }
    public int WaitsForCloud { get; set; }

    public int DifferFromBackupRecord { get; set; }
    public int ComparedWithBackupRecord { get; set; }

    /// <summary>
    /// What stopped the run, as the cloud said it.
    /// </summary>
    public CloudFailure? Stopped { get; set; }

    /// <summary>
    /// Why the run stopped where the cloud did not say it stopped.
    /// </summary>
    public string? StoppedBecause { get; set; }
    /// <summary>
    /// Either reason alone marks the run as cut short; with neither set, the run counts as having
    /// run its course.
    /// </summary>
    public bool EndedEarly => Stopped is not null || StoppedBecause is not null;

    public bool WentThroughAll { get; set; }
    public bool ReachedKnown { get; set; }

    /// <summary>
    /// These counts walk Files on every read, so they follow the list as it stands and give zero
    /// when it is empty.
    /// </summary>
    public int Saved => Files.Count(file => file.Outcome == FetchOutcome.Saved);
    public int AlreadyThere => Files.Count(file => file.Outcome == FetchOutcome.AlreadyThere);
    public int NotInCloud => Files.Count(file => file.Outcome == FetchOutcome.NotInCloud);
    public int TooLarge => Files.Count(file => file.Outcome == FetchOutcome.TooLarge);
    public int Failed => Files.Count(file => file.Outcome == FetchOutcome.Failed);
}

/// <summary>
/// Fetches originals from an opened iCloud photo library into a folder: each is downloaded, checked
/// against iCloud's checksum, put in its dated folder and recorded in the folder's
/// <see cref="FetchLedger"/>, so a later run leaves it where it is.
/// </summary>
internal sealed class CloudFetcher(CloudClient client, CloudPhotoLibrary library, FetchOptions options)
{
    private readonly Lock _gate = new();
    private readonly HashSet<string> _placed = new(StringComparer.OrdinalIgnoreCase);
    private FetchLedger _ledger = null!;
    private int _failuresInARow;

    /// <summary>Walks the whole library, page by page, fetching what the folder does not hold yet.</summary>
    public async Task<FetchResult> FetchLibraryAsync(IProgress<FetchProgress> progress, CancellationToken cancellationToken)
    {
        var result = Start();
        var total = (int)Math.Min(int.MaxValue, library.Count ?? 0);
        var offset = 0;
        var done = 0;
        var knownPages = 0;
        while (true)
        {
            var page = await WaitOutBusyAsync(() => library.PageAsync(offset, options.PageSize, cancellationToken),
                answer => answer.Failure, result, cancellationToken).ConfigureAwait(false);
            if (page.Failure is not null)
            {
                result.Stopped = page.Failure;
                return result;
            }
            if (page.Listed == 0)
            {
                result.WentThroughAll = true;
                return result;
            }

            var saved = result.Saved + result.VideosSaved;
            var photos = page.Photos.Where(photo => !photo.IsDeleted).ToList();
            await Parallel.ForEachAsync(photos, Downloads(cancellationToken), async (photo, token) =>
            {
                if (result.EndedEarly)
                    return;
                await FetchAsync(photo, null, result, token).ConfigureAwait(false);
                lock (_gate)
                    progress.Report(new FetchProgress(++done, Math.Max(total, done), result.BytesSaved, photo.FileName));
            }).ConfigureAwait(false);
            if (result.EndedEarly)
            {
                result.NotAttempted = Math.Max(0, total - done);
                return result;
            }

            offset += page.Listed;
            // A page that brought nothing new counts towards the known pages an incremental check
            // stops after.
            knownPages = result.Saved + result.VideosSaved == saved ? knownPages + 1 : 0;
            if (options.StopAfterKnownPages is { } stop && knownPages >= stop)
            {
                result.ReachedKnown = true;
                return result;
            }
        }
    }

    /// <summary>Fetches the named originals, looked up in batches; a name iCloud does not have is reported as not in the cloud.</summary>
    public async Task<FetchResult> FetchAsync(IReadOnlyList<FetchRequest> requests, IProgress<FetchProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var result = Start();
        var done = 0;
        for (var start = 0; start < requests.Count; start += options.BatchSize)
        {
            var batch = requests.Skip(start).Take(options.BatchSize).ToList();
            var found = await WaitOutBusyAsync(() => library.FindAsync(batch.Select(request => request.ItemName).ToList(), cancellationToken),
                answer => answer.Failure, result, cancellationToken).ConfigureAwait(false);
            if (found.Failure is not null)
            {
                result.Stopped = found.Failure;
                result.NotAttempted = requests.Count - start;
                return result;
            }

            await Parallel.ForEachAsync(batch, Downloads(cancellationToken), async (request, token) =>
            {
                if (result.EndedEarly)
                    return;
                if (found.Photos.TryGetValue(request.ItemName, out var photo))
                {
                    await FetchAsync(photo, request, result, token).ConfigureAwait(false);
                }
                else
                {
                    lock (_gate)
                        result.Files.Add(new FetchedFile(request.ItemName, FetchOutcome.NotInCloud, string.Empty, 0,
                            "iCloud does not have it.", request.FileName, request.Taken));
                }
                lock (_gate)
                    progress.Report(new FetchProgress(++done, requests.Count, result.BytesSaved, request.FileName));
            }).ConfigureAwait(false);
            if (result.EndedEarly)
            {
                result.NotAttempted = requests.Count - done;
                return result;
            }
        }
        result.WentThroughAll = true;
        return result;
    }

    /// <summary>Asks again after a pause while iCloud says it is busy, as often as the options allow.</summary>
    private async Task<T> WaitOutBusyAsync<T>(Func<Task<T>> ask, Func<T, CloudFailure?> failure, FetchResult result,
        CancellationToken cancellationToken)
    {
        for (var waits = 0; ; waits++)
        {
            var answer = await ask().ConfigureAwait(false);
            if (failure(answer)?.Problem != CloudProblem.Busy || waits >= options.BusyWaits)
                return answer;
            lock (_gate)
                result.WaitsForCloud++;
            await Task.Delay(options.BusyWait, cancellationToken).ConfigureAwait(false);
        }
    }

    private FetchResult Start()
    {
        Directory.CreateDirectory(options.Folder);
        _ledger = FetchLedger.Load(options.Folder);
        _failuresInARow = 0;
        return new FetchResult();
    }

    private ParallelOptions Downloads(CancellationToken cancellationToken) =>
        new() { MaxDegreeOfParallelism = Math.Max(1, options.Downloads), CancellationToken = cancellationToken };

    /// <summary>One original, and its Live Photo video when asked for.</summary>
    private async Task FetchAsync(CloudPhoto photo, FetchRequest? request, FetchResult result, CancellationToken cancellationToken)
    {
        var item = photo.AssetName;
        var fileName = request?.FileName ?? photo.FileName;
        var taken = request?.Taken ?? photo.Taken;
        if (request?.ExpectedChecksum is { } expected && !string.IsNullOrEmpty(photo.Checksum))
        {
            lock (_gate)
            {
                result.ComparedWithBackupRecord++;
                if (!string.Equals(expected, photo.Checksum, StringComparison.Ordinal))
                    result.DifferFromBackupRecord++;
            }
        }

        FetchedFile file;
        if (_ledger.Locate(item) is { } had)
        {
            file = new FetchedFile(item, FetchOutcome.AlreadyThere, had.RelativePath, 0, "Already in the folder.", fileName, taken);
        }
        else if (photo.Size > options.MaximumFileBytes)
        {
            file = new FetchedFile(item, FetchOutcome.TooLarge, string.Empty, 0, "Larger than the size limit.", fileName, taken);
        }
        else if (CloudLibrary.DownloadAddress(photo) is null)
        {
            file = new FetchedFile(item, FetchOutcome.NotInCloud, string.Empty, 0, "iCloud holds no original of it.", fileName, taken);
        }
        else
        {
            var relative = Place(photo.FileName, taken, string.Empty);
            var (bytes, reason) = await DownloadAsync(photo, item, video: false, relative, result, cancellationToken).ConfigureAwait(false);
            var hasVideo = options.IncludeLivePhotoVideos && photo.HasPairedVideo;
            if (reason is null)
                _ledger.Add(item, relative, bytes, photo.Checksum, taken, hasVideo);
            file = reason is null
                ? new FetchedFile(item, FetchOutcome.Saved, relative, bytes, "Saved.", fileName, taken)
                : new FetchedFile(item, FetchOutcome.Failed, relative, 0, reason, fileName, taken);
        }

        lock (_gate)
        {
            result.Files.Add(file);
            if (file.Outcome == FetchOutcome.Saved)
                result.BytesSaved += file.Bytes;
            _failuresInARow = file.Outcome == FetchOutcome.Failed ? _failuresInARow + 1 : 0;
            if (_failuresInARow >= options.FailuresInARowToStop)
                result.StoppedBecause ??= $"{_failuresInARow} files in a row could not be fetched.";
        }

        if (file.Outcome is FetchOutcome.Saved or FetchOutcome.AlreadyThere && options.IncludeLivePhotoVideos && photo.HasPairedVideo)
            await FetchVideoAsync(photo, file.RelativePath, taken, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The moving half of a Live Photo, beside its still and recorded under the still's name with <c>#video</c>.</summary>
    private async Task FetchVideoAsync(CloudPhoto photo, string stillPath, DateTimeOffset? taken, FetchResult result, CancellationToken cancellationToken)
    {
        var item = photo.AssetName + "#video";
        if (_ledger.Locate(item) is not null)
        {
            lock (_gate)
                result.VideosAlreadyThere++;
            return;
        }

        var relative = Place(Path.GetFileName(stillPath), taken, ".MOV");
        var (bytes, reason) = await DownloadAsync(photo, photo.AssetName, video: true, relative, result, cancellationToken).ConfigureAwait(false);
        if (reason is null)
            _ledger.Add(item, relative, bytes, photo.VideoChecksum, taken);
        lock (_gate)
        {
            if (reason is null)
            {
                result.VideosSaved++;
                result.BytesSaved += bytes;
            }
            else
            {
                result.VideosFailed++;
                result.VideoProblems.Add(new FetchedFile(item, FetchOutcome.Failed, relative, 0, reason, photo.FileName, taken));
            }
        }
    }

    /// <summary>
    /// Downloads into a part file beside the target, checks it and moves it into place: the bytes,
    /// or why it could not be had. A busy cloud is waited out, an address gone stale is asked for
    /// afresh once, and a failed try is tried again.
    /// </summary>
    private async Task<(long Bytes, string? Reason)> DownloadAsync(CloudPhoto photo, string item, bool video, string relative,
        FetchResult result, CancellationToken cancellationToken)
    {
        var target = Path.Combine(options.Folder, relative.Replace('/', Path.DirectorySeparatorChar));
        var part = target + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var size = (video ? photo.VideoSize : photo.Size) ?? 0;
        if (options.FreeSpace is { } free && free(options.Folder) - size < options.FreeSpaceToKeep)
        {
            lock (_gate)
                result.StoppedBecause ??= "The disk is nearly full.";
            return (0, "The disk is nearly full.");
        }

        var renewed = false;
        var busy = 0;
        string reason = "iCloud did not give the file.";
        for (var attempt = 0; attempt < Math.Max(1, options.TriesPerFile); attempt++)
        {
            var address = video ? CloudLibrary.VideoAddress(photo) : CloudLibrary.DownloadAddress(photo);
            if (address is null)
                return (0, "iCloud holds no file for it.");
            var download = await client.DownloadAsync(address, part, cancellationToken).ConfigureAwait(false);
            if (download.Resumed)
                lock (_gate)
                    result.Resumed++;
            if (!download.Succeeded)
            {
                reason = new CloudFailure(download.Problem, download.Error!).Advice;
                if (download.Problem == CloudProblem.Busy && busy++ < options.BusyWaits)
                {
                    lock (_gate)
                        result.WaitsForCloud++;
                    await Task.Delay(options.BusyWait, cancellationToken).ConfigureAwait(false);
                    attempt--;
                }
                else if (download.Problem is CloudProblem.Gone or CloudProblem.Refused && !renewed)
                {
                    // Download addresses expire: the record is looked up again for a fresh one.
                    renewed = true;
                    var found = await library.FindAsync([photo.AssetName], cancellationToken).ConfigureAwait(false);
                    if (!found.Photos.TryGetValue(photo.AssetName, out var fresh))
                        return (0, "iCloud no longer has it.");
                    photo = fresh;
                    lock (_gate)
                        result.AddressesRenewed++;
                    File.Delete(part);
                }
                continue;
            }

            var expected = video ? photo.VideoChecksum : photo.Checksum;
            if (!string.IsNullOrEmpty(expected) && IsSingleHash(expected)
                && !string.Equals(await CloudChecksum.OfFileAsync(part, cancellationToken).ConfigureAwait(false), expected, StringComparison.Ordinal))
            {
                reason = "The download did not match iCloud's checksum.";
                File.Delete(part);
                continue;
            }

            var bytes = new FileInfo(part).Length;
            File.Move(part, target, overwrite: true);
            if (photo.Taken is { } moment)
                File.SetLastWriteTimeUtc(target, moment.UtcDateTime);
            return (bytes, null);
        }
        return (0, reason);
    }

    /// <summary>
    /// Where a file goes: <c>yyyy/MM/name</c> by the day it was taken, or <c>Undated/name</c>, with
    /// " (2)" and on added while another file holds the name.
    /// </summary>
    private string Place(string fileName, DateTimeOffset? taken, string extension)
    {
        var name = Path.GetFileName(fileName is { Length: > 0 } ? fileName : "photo");
        if (extension.Length > 0)
            name = Path.ChangeExtension(name, extension);
        var folder = taken is { } moment
            ? moment.ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture)
            : "Undated";
        lock (_gate)
        {
            var relative = folder + "/" + name;
            // Names handed out in this run count as taken too, since their downloads may not have
            // landed yet.
            for (var copy = 2; File.Exists(Path.Combine(options.Folder, relative)) || !_placed.Add(relative); copy++)
                relative = folder + "/" + Path.GetFileNameWithoutExtension(name) + $" ({copy})" + Path.GetExtension(name);
            return relative;
        }
    }

    /// <summary>Whether iCloud's checksum is the one-piece SHA-1 form that <see cref="CloudChecksum"/> makes.</summary>
    private static bool IsSingleHash(string checksum)
    {
        Span<byte> tag = stackalloc byte[21];
        return Convert.TryFromBase64String(checksum, tag, out var length) && length == 21 && tag[0] == 1;
    }
}
