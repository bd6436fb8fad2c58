using System.Globalization;
using System.Linq;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Manifest;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// Writes the Photos and Videos feature: the library as it was, every iCloud-only original as the iPhone
/// kept a smaller copy, a month-by-month gallery that opens in a browser, and a list of exactly what could
/// not be saved and why.
/// </summary>
/// <remarks>
/// Cloud-optimised pictures are not in a backup at all; the copy the iPhone kept is, so that is what stands
/// in. Nothing here can fetch again what was already missing.
/// </remarks>
internal static class PhotoLibraryExporter
{
    /// <summary>The folder under the export that holds the gallery and the thumbnails.</summary>
    private const string GalleryFolder = "_gallery";

    /// <summary>What is not in the backup, named down to the file and the album.</summary>
    private const string NotSavedFile = "Not saved.csv";

    /// <summary>Every album, which of its files the export holds and where.</summary>
    private const string AlbumsFile = "Albums.csv";

    /// <summary>How many originals are read and copied at once.</summary>
    private const int Lanes = 3;

    /// <summary>Writes everything that was asked for and returns what it did.</summary>
    public static async Task<PhotoExportResult> ExportAsync(
        BackupSession session,
        IPhotosProvider provider,
        string folder,
        PhotoExportOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);

        Directory.CreateDirectory(folder);
        // Created up front because thumbnails are written straight into this folder without
        // creating it.
        Directory.CreateDirectory(Path.Combine(folder, GalleryFolder, "thumbnails"));

        var albums = new List<Album> { new(PhotoScope.All, "Library", null) };
        if (options.Hidden)
        {
            albums.Add(new Album(PhotoScope.Hidden, "Hidden", "Hidden"));
        }

        if (options.RecentlyDeleted)
        {
            albums.Add(new Album(PhotoScope.RecentlyDeleted, "Recently Deleted", "Recently Deleted"));
        }

        progress.Report(new OperationProgress(null, null, "Listing the photo library…", 0, 0, 0, 0, false));
        var items = new List<Item>();
        var seen = new HashSet<long>();
        foreach (var album in albums)
        {
            var assets = await CatalogTask
                .Run(token => provider.ListAssetsAsync(album.Scope, token), cancellationToken)
                .ConfigureAwait(false);
            // The seen set spans every scope, so an asset listed more than once is kept once,
            // under the first album that lists it. Library comes first, so Hidden and Recently
            // Deleted hold only what Library did not list.
            items.AddRange(assets.Where(asset => seen.Add(asset.Id)).Select(asset => new Item(asset, album)));
        }

        var canConvert = options.JpgCopies && ImageDecoder.IsHeifCodecAvailable;
        var names = new ExportNames();
        // Slots 0 to 3 count outcomes by their enum value, 4 and 5 count JPEG copies made and not
        // made, 6 adds up bytes written, and 8 counts thumbnails.
        var counters = new long[9];
        // Handed to every conversion, so conversions share two slots across the three lanes.
        using var conversions = new SemaphoreSlim(2);
        var reporter = new ThrottledProgress(progress, items.Count);

        await Parallel.ForEachAsync(
            items,
            new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Lanes },
            async (item, token) =>
            {
                // Writing a relative path keeps the library movable with its index and gallery: nothing
                // points at a drive, a folder or a machine.
                var asset = item.Asset;
                string? main = null;
                string? saved = null;
                string? why = null;
                var outcome = Outcome.Original;

                var kind = asset.Kind == AssetKind.Video ? "Videos" : "Photos";
                // The name is assigned before it is known whether anything will be written there.
                var home = Directory.CreateDirectory(Path.Combine(folder, kind, asset.FolderPath)).FullName;
                var path = Path.Combine(home, names.Claim(home, asset.FileName));
                BackupEntry? entry;
                if (asset.Availability == FileAvailability.RemoteOnly)
                {
                    // What the iPhone kept locally; if that is not there either, nothing is.
                    entry = await TryKeptCopyAsync(provider, asset, token).ConfigureAwait(false);
                    if (entry is null)
                    {
                        outcome = Outcome.NotInBackup;
                        why = "Kept only in iCloud; this backup has no copy of it";
                    }
                    else
                    {
                        outcome = Outcome.KeptCopy;
                    }
                }
                else
                {
                    entry = await FindAsync(session, asset.FileId, asset.Domain, asset.RelativePath, token).ConfigureAwait(false);
                    if (entry is null)
                    {
                        outcome = Outcome.Failed;
                        why = "This backup says the file is there, but its copy is missing";
                    }
                }

                // Copies the original, or marks the item failed when the backup's copy cannot be read.
                async Task KeepOriginalAsync(BackupEntry original)
                {
                    var bytes = await TryCopyEntryAsync(session, original, path, asset.Taken, token).ConfigureAwait(false);
                    if (bytes is null)
                    {
                        outcome = Outcome.Failed;
                        why = "The backup's copy of this file could not be read";
                        entry = null;
                    }
                    else
                    {
                        Interlocked.Add(ref counters[6], bytes.Value);
                        main = path;
                    }
                }

                // The HEIF original is skipped only when a JPEG will be made in its place: JPEG
                // copies asked for, the codec present, and the option to keep HEIF as well turned
                // off.
                if (entry is not null && (options.HeifEvenWhenConvertible || !canConvert || !NeedsJpgCopy(asset.FileName)))
                {
                    await KeepOriginalAsync(entry).ConfigureAwait(false);
                }

                // HEIF pictures get a JPEG beside them, which every Windows machine can open.
                if (options.JpgCopies && NeedsJpgCopy(asset.FileName) && entry is not null)
                {
                    var jpg = Path.Combine(home, names.Claim(home, Path.ChangeExtension(asset.FileName, ".jpg")));
                    var bytes = canConvert
                        ? await ImageDecoder.TryConvertToJpegAsync(session.Files, entry, jpg, 0, conversions, token)
                            .ConfigureAwait(false)
                        : null;
                    Interlocked.Add(ref counters[6], bytes ?? 0);
                    // Slot 5 counts every HEIF picture left without a JPEG, which is all of them
                    // when the codec is missing.
                    Interlocked.Increment(ref counters[bytes is null ? 5 : 4]);
                    if (bytes is not null)
                    {
                        saved = jpg;
                        // When the HEIF itself was skipped, the JPEG becomes the file the gallery
                        // links to.
                        main ??= jpg;
                    }
                }

                // When no JPEG could be made in its place, the HEIF original is kept after all.
                if (entry is not null && main is null)
                {
                    await KeepOriginalAsync(entry).ConfigureAwait(false);
                }

                // Every picture has a small copy, so the gallery loads at once.
                if (main is not null && kind == "Photos" && ImageDecoder.CanDecode(asset.FileName))
                {
                    item.Thumbnail = await SaveThumbnailAsync(session, folder, asset, token).ConfigureAwait(false);
                    if (item.Thumbnail is not null)
                    {
                        Interlocked.Increment(ref counters[8]);
                    }
                }

                // Each item is written by one lane only, and read only after all lanes finish.
                item.Outcome = outcome;
                item.Main = main is null ? null : Path.GetRelativePath(folder, main);
                item.Saved = saved is null ? null : Path.GetRelativePath(folder, saved);
                item.Reason = why;
                // Outcome values double as indexes 0 to 3 into counters, so the enum's order must
                // match the first four arguments of the result below.
                Interlocked.Increment(ref counters[(int)outcome]);

                reporter.Advance(asset.FileName);
            })
            .ConfigureAwait(false);

        progress.Report(new OperationProgress(0.99, null, "Making the gallery…", 0, 0, 0, 0, false));
        await WriteGalleryAsync(folder, items, albums, cancellationToken).ConfigureAwait(false);
        await WriteNotSavedAsync(folder, items, cancellationToken).ConfigureAwait(false);
        await WriteAlbumsAsync(folder, provider, items, cancellationToken).ConfigureAwait(false);
        return new PhotoExportResult(
            counters[0],
            counters[1],
            counters[2],
            counters[3],
            counters[4],
            counters[5],
            counters[6],
            counters[7],
            options.JpgCopies && !ImageDecoder.IsHeifCodecAvailable,
            counters[8]);
    }

    /// <summary>True when the volume itself is what stopped the write, rather than any one file in it.</summary>
    internal static bool IsDiskFull(IOException exception) =>
        (exception.HResult & 0xFFFF) is 0x27 or 0x70;

    /// <summary>True for the HEIF kinds of picture, which get a JPEG copy beside them.</summary>
    private static bool NeedsJpgCopy(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".heic" or ".heif" or ".hif";

    /// <summary>Finds a file by its identifier, with the path as a fallback.</summary>
    private static async Task<BackupEntry?> FindAsync(BackupSession session, string fileId, string domain, string relativePath, CancellationToken cancellationToken)
    {
        // An empty or unparseable id, or one the catalog does not know, falls back to the domain
        // and path. With an empty path there is nothing to find.
        if (fileId is { Length: > 0 } id && FileId.TryParse(id, out var fileIdValue) &&
            await session.Catalog.FindAsync(fileIdValue, cancellationToken).ConfigureAwait(false) is { } entry)
        {
            return entry;
        }

        return relativePath.Length > 0
            ? await session.Catalog.FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>Reads the copy the iPhone kept locally, treating a summary that cannot be read as none.</summary>
    private static async Task<BackupEntry?> TryKeptCopyAsync(IPhotosProvider provider, PhotoAsset asset, CancellationToken cancellationToken)
    {
        try
        {
            // Only BackupException counts as no copy. Cancellation and other errors still
            // propagate.
            return await provider.FindKeptCopyAsync(asset, cancellationToken).ConfigureAwait(false);
        }
        catch (BackupException)
        {
            return null;
        }
    }

    /// <summary>Copies one backup entry to disk, restamping the file to its own date taken.</summary>
    private static async Task<long> CopyEntryAsync(BackupSession session, BackupEntry entry, string path, DateTimeOffset? taken, CancellationToken cancellationToken)
    {
        var stream = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            // Without a date taken, the file keeps the backup entry's own modified time.
            return await ExportFiles.CopyAsync(stream, path, taken ?? entry.Modified, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Copies one backup entry to disk, giving null when the backup's copy cannot be read.</summary>
    private static async Task<long?> TryCopyEntryAsync(BackupSession session, BackupEntry entry, string path, DateTimeOffset? taken, CancellationToken cancellationToken)
    {
        try
        {
            return await CopyEntryAsync(session, entry, path, taken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is BackupException or InvalidDataException
            || exception is IOException io && !IsDiskFull(io))
        {
            return null;
        }
    }

    /// <summary>Writes a small JPEG of the picture and returns where it went, relative to the export.</summary>
    private static async Task<string?> SaveThumbnailAsync(BackupSession session, string folder, PhotoAsset asset, CancellationToken cancellationToken)
    {
        var entry = await FindAsync(session, asset.FileId, asset.Domain, asset.RelativePath, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return null;
        }

        // The key covers the asset, its modification time, its dimensions and the 220-pixel
        // target. A thumbnail already on disk from an earlier run into the same folder is reused
        // only while all four match, so keep this 220 and the one in the render call in step.
        var key = FileIdentity.Fingerprint(
            string.Create(CultureInfo.InvariantCulture, $"{asset.Id}:{asset.Modified:O}:{asset.Dimensions?.Width}x{asset.Dimensions?.Height}:220"),
            128);
        var name = Path.Combine(GalleryFolder, "thumbnails", key + ".jpg");
        var path = Path.Combine(folder, name);
        if (File.Exists(path))
        {
            return name;
        }

        // The whole file is read into memory to render it.
        var bytes = await session.Files.ReadAllBytesAsync(entry, cancellationToken).ConfigureAwait(false);
        var jpeg = ImageDecoder.TryRenderThumbnail(bytes, asset.FileName, 220);
        if (jpeg is null)
        {
            return null;
        }

        await File.WriteAllBytesAsync(path, jpeg, cancellationToken).ConfigureAwait(false);
        return name;
    }

    /// <summary>Lists what was not saved, and why, as a CSV beside the export.</summary>
    private static async Task WriteNotSavedAsync(string folder, List<Item> items, CancellationToken cancellationToken)
    {
        // A kept copy is listed as well, since only a smaller copy stands in for it.
        var rows = items
            .Where(item => item.Outcome is Outcome.KeptCopy or Outcome.NotInBackup or Outcome.Failed)
            .Select(item => (IReadOnlyList<string>)
            [
                item.Asset.FileName,
                item.Asset.Taken?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty,
                item.Album.Title,
                item.Outcome switch
                {
                    Outcome.KeptCopy => "Only a copy the iPhone kept saved",
                    Outcome.NotInBackup => "Not saved: not in this backup",
                    _ => "Not saved: could not be read",
                },
                item.Reason ?? string.Empty,
            ])
            .ToList();
        // With nothing to list, no file is written.
        if (rows.Count > 0)
        {
            await CsvWriter.WriteAsync(Path.Combine(folder, NotSavedFile), ["File", "Taken", "Album", "Saved", "Why"], rows, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists every album's membership, which is how a picture's place in the library is kept when it is
    /// two or three places at once. Each album is read a page at a time.
    /// </summary>
    private static async Task WriteAlbumsAsync(string folder, IPhotosProvider provider, List<Item> items, CancellationToken cancellationToken)
    {
        var albums = await CatalogTask
            .Run(token => provider.ListAlbumsAsync(token), cancellationToken)
            .ConfigureAwait(false);
        // Ids are unique across items because of the seen set used while listing, so ToDictionary
        // cannot meet a duplicate key here.
        var exported = items.ToDictionary(item => item.Asset.Id);
        var rows = new List<IReadOnlyList<string>>();
        foreach (var album in albums)
        {
            if (album.Kind == PhotoAlbumKind.Root)
            {
                continue;
            }

            PhotoAssetCursor? cursor = null;
            while (true)
            {
                // Pages of up to 2048 are read until the provider returns no next cursor.
                var page = await CatalogTask.Run(
                    token => provider.ListAssetPageWithoutCountsAsync(new PhotoAssetQuery(PhotoScope.Library, AlbumId: album.Id), cursor, 2048, token),
                    cancellationToken).ConfigureAwait(false);
                foreach (var asset in page.Assets)
                {
                    // Any asset in this export's listing gets a row, whatever its outcome.
                    if (exported.TryGetValue(asset.Id, out _))
                    {
                        rows.Add([asset.FileName, album.Title, album.IsSmart ? "Smart album" : "Album"]);
                    }
                }

                if (page.NextCursor is null)
                {
                    break;
                }

                cursor = page.NextCursor;
            }
        }

        if (rows.Count > 0)
        {
            await CsvWriter.WriteAsync(Path.Combine(folder, AlbumsFile), ["File", "Album", "Kind"], rows, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Writes the gallery and one page per month, browsable in a browser.</summary>
    private static async Task WriteGalleryAsync(string folder, List<Item> items, List<Album> albums, CancellationToken cancellationToken)
    {
        var index = ExportHtml.Begin(
            "Photos and Videos",
            $"{items.Count:N0} items. Each month is a folder of its own; open a month below to browse it.",
            [("Everything", "../index.html")]);
        // The note appears only for NotInBackup or Failed items. Each of those always gets a row
        // in Not saved.csv, so the linked file exists whenever the note is shown.
        if (items.Any(item => item.Outcome is Outcome.NotInBackup or Outcome.Failed))
        {
            index.Append("<div class=\"note\">Some items are not in this backup in full, most likely because they were kept ")
                .Append("only in iCloud. <a href=\"").Append(ExportHtml.Href(NotSavedFile)).Append("\">Not saved.csv</a> names each.</div>\n");
        }

        foreach (var album in albums)
        {
            var members = items.Where(item => item.Album == album).ToList();
            // Recently Deleted is one group whatever the dates. Keys are "yyyy-MM", so ordinal
            // descending order is newest first. "Undated" sorts as the empty string, which puts it
            // last.
            var months = members
                .GroupBy(item => album.Scope == PhotoScope.RecentlyDeleted ? "Recently Deleted" : item.Month)
                .OrderByDescending(group => group.Key == "Undated" ? string.Empty : group.Key, StringComparer.Ordinal)
                .ToList();
            if (months.Count == 0)
            {
                continue;
            }

            index.Append("<h2>").Append(ExportHtml.Encode(album.Title)).Append("</h2>\n");
            string? current = null;   // which year the open grid belongs to, when there are several
            foreach (var month in months)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only a Library key of the "yyyy-MM" form has a year. "Undated" gets an empty
                // year and an "Undated" heading, and it comes after every year because it sorts
                // last.
                var year = album.Scope == PhotoScope.All && month.Key.Length == 7 && month.Key != "Undated" ? month.Key[..4] : string.Empty;
                // A new year heading closes the previous year's grid before opening its own. Other
                // albums open a single grid, once.
                if (album.Scope == PhotoScope.All && year != current)
                {
                    if (current is not null)
                    {
                        index.Append("</div>\n");
                    }

                    current = year;
                    index.Append("<h3>").Append(ExportHtml.Encode(current.Length == 0 ? "Undated" : current)).Append("</h3><div class=\"months\">\n");
                }
                else if (album.Scope != PhotoScope.All && current is null)
                {
                    current = string.Empty;
                    index.Append("<div class=\"months\">\n");
                }

                var title = MonthTitle(album, month.Key);
                // Library pages are named by month alone, Recently Deleted by its title alone
                // since it has one page, and other albums by title and month. This keeps pages of
                // different albums from sharing a file name.
                var slug = album.Scope switch
                {
                    PhotoScope.All => month.Key,
                    PhotoScope.RecentlyDeleted => album.Title,
                    _ => album.Title + " " + month.Key,
                };
                var file = ExportFiles.SafeName(slug) + ".html";
                await WriteMonthAsync(Path.Combine(folder, GalleryFolder, file), title, [.. month], cancellationToken).ConfigureAwait(false);
                var first = month.FirstOrDefault(item => item.Thumbnail is not null);
                // The index sits in the export folder itself, so month pages are reached through
                // the gallery folder.
                index.Append("<a class=\"month\" href=\"").Append(ExportHtml.Href("_gallery/" + file)).Append("\">");
                if (first?.Thumbnail is { } thumb)
                {
                    // Stored paths may hold backslashes, but URLs need forward slashes.
                    index.Append("<img loading=\"lazy\" alt=\"\" src=\"").Append(ExportHtml.Href(thumb.Replace('\\', '/'))).Append("\">");
                }

                index.Append("<div><b>").Append(ExportHtml.Encode(title)).Append("</b><span>")
                    .Append(ExportHtml.Encode(SizeFormat.Count(month.Count(), "item"))).Append("</span></div></a>\n");
            }

            // Closes whichever grid is still open. The value stays null only when no grid was
            // opened.
            if (current is not null)
            {
                index.Append("</div>\n");
            }
        }

        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(index), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The name one page of the gallery is filed under.</summary>
    private static string MonthTitle(Album album, string key)
    {
        if (key.Length == 7 &&
            DateTime.TryParseExact(key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
        {
            // Month names follow the user's culture, while the key itself stays invariant.
            var name = month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            return album.Scope == PhotoScope.All ? name : album.Title + ", " + name;
        }

        // A key that is not a month, such as "Undated" or Recently Deleted's single key, gives the
        // key itself for Library and the album title otherwise.
        return album.Scope == PhotoScope.All ? key : album.Title;
    }

    /// <summary>Writes one page of the gallery, newest first, thumbnails only.</summary>
    private static async Task WriteMonthAsync(string path, string title, List<Item> items, CancellationToken cancellationToken)
    {
        var page = ExportHtml.Begin(
            title,
            SizeFormat.Count(items.Count, "item") + ". Click a picture to open the full-size file.",
            [("Everything", "../../index.html"), ("Photos and Videos", "../index.html")]);
        page.Append("<div class=\"grid\">\n");
        // Undated items sort as the earliest, so they go last.
        foreach (var item in items.OrderByDescending(item => item.Asset.Taken ?? DateTimeOffset.MinValue))
        {
            // Thumbnail paths start with the gallery folder, and this page lives inside it, so the
            // first GalleryFolder.Length + 1 characters are cut: "_gallery/thumbnails/k.jpg"
            // becomes "thumbnails/k.jpg".
            var thumb = item.Thumbnail?.Replace('\\', '/')[(GalleryFolder.Length + 1)..];
            // Saving state comes before length, so a video that was not saved shows its state
            // rather than its duration.
            var tag = item.Outcome switch
            {
                Outcome.KeptCopy => "iPhone copy",
                Outcome.NotInBackup => "Not in backup",
                Outcome.Failed => "Unreadable",
                _ when item.Asset.Kind == AssetKind.Video => Duration(item.Asset.DurationSeconds),
                _ => null,
            };
            var note = item.Asset.FileName + (item.Asset.Taken is { } when
                    ? " · " + when.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)
                    : string.Empty) +
                (item.Reason is null ? string.Empty : " · " + item.Reason);
            // Pages sit one folder down, so "../" reaches the export folder that Main is relative
            // to. An item with no file gets a plain cell instead of a link, and the closing tag
            // below must match.
            page.Append(item.Main is null ? "<div class=\"cell\" title=\"" + ExportHtml.Encode(note) + "\">" : "<a title=\"" + ExportHtml.Encode(note) + "\" href=\"" + ExportHtml.Href("../" + item.Main.Replace('\\', '/')) + "\">");
            if (thumb is not null)
            {
                page.Append("<img loading=\"lazy\" alt=\"").Append(ExportHtml.Encode(item.Asset.FileName))
                    .Append("\" src=\"").Append(ExportHtml.Href(thumb)).Append("\">");
            }
            else
            {
                page.Append("<span class=\"name\">").Append(ExportHtml.Encode(item.Asset.FileName)).Append("</span>");
            }

            if (tag is not null)
            {
                page.Append("<span class=\"tag\">").Append(ExportHtml.Encode(tag)).Append("</span>");
            }

            page.Append(item.Main is null ? "</div>\n" : "</a>\n");
        }

        page.Append("</div>\n");
        await ExportHtml.WriteAsync(path, ExportHtml.End(page), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A video's length, written the way everyone else writes one.</summary>
    private static string Duration(double seconds)
    {
        // Rounded to whole seconds and never below zero: 65.4 gives "1:05", and 3725 gives
        // "1:02:05".
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>How a picture's file related to what was asked for.</summary>
    private enum Outcome
    {
        /// <summary>The file itself is in the export.</summary>
        Original,

        /// <summary>The iPhone kept a smaller copy, and that is what was saved.</summary>
        KeptCopy,

        /// <summary>The picture is only in iCloud and this backup has no copy of it.</summary>
        NotInBackup,

        /// <summary>The summary says the file is here but it could not be read.</summary>
        Failed,
    }

    /// <summary>One picture, everything known about how it could be saved, and what became of it.</summary>
    private sealed class Item
    {
        public Item(PhotoAsset asset, Album album)
        {
            Asset = asset;
            Album = album;
            // Grouped by the local month of this machine, so a picture taken near midnight at a
            // month's end lands where the local clock puts it.
            Month = asset.Taken?.ToLocalTime().ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "Undated";
        }

        /// <summary>The picture itself.</summary>
        public PhotoAsset Asset { get; }

        /// <summary>The album it was read through, which is where its gallery page is filed.</summary>
        public Album Album { get; }

        /// <summary>The month of its file's date taken, which is how a page groups its own list.</summary>
        public string Month { get; }

        /// <summary>How it ended up, which decides its tag and its place in the gallery.</summary>
        public Outcome Outcome { get; set; }

        /// <summary>Where its file is, when there is one.</summary>
        public string? Main { get; set; }

        /// <summary>Where its JPEG copy is, when one was made.</summary>
        public string? Saved { get; set; }

        /// <summary>Where its small copy for the gallery is, when one could be made.</summary>
        public string? Thumbnail { get; set; }

        /// <summary>Why it could not be saved in full, when it could not.</summary>
        public string? Reason { get; set; }
    }

    /// <summary>One album the gallery has a page for, and the folder its files go in.</summary>
    private sealed record Album(PhotoScope Scope, string Title, string? Folder);
}
