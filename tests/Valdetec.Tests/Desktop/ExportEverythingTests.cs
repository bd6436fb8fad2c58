using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Valdetec.Core.Manifest;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Desktop;

/// <summary>
/// Export everything's sections on the sample backup, run through the session's own section export
/// (the demo refuses the command before its dialog; a test reaches past that).
/// </summary>
public sealed class ExportEverythingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-export-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public Task Photos_the_data_bundle_the_browser_pages_and_the_voice_memos_are_written() => UiThread.Run(async () =>
    {
        await using var shell = TestShell.Create(_root, new NoDialogs());
        var backup = SampleBackup();
        // One more photo whose original the library records in iCloud, and the backup doesn't hold.
        var photos = FileId.FromPath("CameraRollDomain", "Media/PhotoData/Photos.sqlite").Hex;
        using (var library = new SqliteConnection("Data Source=" + Path.Combine(backup, photos[..2], photos) + ";Pooling=False"))
        {
            library.Open();
            using var insert = library.CreateCommand();
            insert.CommandText = "INSERT INTO ZASSET (Z_PK, ZKIND, ZHIDDEN, ZTRASHEDSTATE, ZDATECREATED, ZDIRECTORY, ZFILENAME, ZCLOUDASSETGUID) VALUES (99, 0, 0, 0, 700000000, 'DCIM/100APPLE', 'IMG_0999.HEIC', 'A1B2')";
            insert.ExecuteNonQuery();
            // And one without a date taken, on a picture the backup holds.
            insert.CommandText = "INSERT INTO ZASSET (Z_PK, ZKIND, ZHIDDEN, ZTRASHEDSTATE, ZDATECREATED, ZDIRECTORY, ZFILENAME, ZCLOUDASSETGUID) VALUES (98, 0, 0, 0, NULL, 'DCIM/100APPLE', 'IMG_0003.JPG', NULL)";
            insert.ExecuteNonQuery();
        }
        // And one voice memo of a few hours: 65 MiB, more than any voicemail is.
        using (var memo = Process.Start("python3", ["-c", LongMemo, backup]))
        {
            memo.WaitForExit();
            Assert.Equal(0, memo.ExitCode);
        }
        await shell.OpenPathAsync(backup);
        var session = Assert.IsType<BackupSessionViewModel>(shell.Session);
        var export = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
        var request = new ExportAllRequest(export, new Dictionary<ExportSectionId, IReadOnlySet<string>>
        {
            [ExportSectionId.Photos] = new HashSet<string> { ExportOptionKeys.JpgCopies, ExportOptionKeys.KeptCopies },
            [ExportSectionId.DataBundle] = new HashSet<string>(),
            [ExportSectionId.Browsers] = new HashSet<string>(),
            [ExportSectionId.VoiceMemos] = new HashSet<string> { "recordings" },
        }, [], false);
        var section = typeof(BackupSessionViewModel).GetMethod("ExportSectionAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (var id in request.Sections.Keys)
        {
            await (Task)section.Invoke(session, [id, request, export, new Progress<OperationProgress>(), new OperationTracker(), CancellationToken.None])!;
        }

        // Every photo of the library, with the bytes the backup holds; the one kept only in iCloud is named as not saved.
        var assets = await session.Session.Categories.Find<IPhotosProvider>()!.ListAssetsAsync(PhotoScope.Library, default);
        Assert.Equal("IMG_0999.HEIC", Assert.Single(assets, asset => asset.Availability == FileAvailability.RemoteOnly).FileName);
        Assert.Contains("IMG_0999.HEIC,", await File.ReadAllTextAsync(Path.Combine(export, "Photos and Videos", "Not saved.csv")));
        foreach (var asset in assets.Where(asset => asset.Availability == FileAvailability.Local))
        {
            var entry = await session.Session.Catalog.FindAsync(asset.Domain, asset.RelativePath, default);
            Assert.Equal(await session.Session.Files.ReadAllBytesAsync(entry!, default),
                await File.ReadAllBytesAsync(Path.Combine(export, "Photos and Videos", "Photos", asset.FolderPath, asset.FileName)));
        }
        // The gallery heads the undated picture "Undated", not with a year cut from that word.
        Assert.Contains("<h3>Undated</h3>", await File.ReadAllTextAsync(Path.Combine(export, "Photos and Videos", "index.html")));

        // One JSON Lines file for each dataset, holding as many records as the manifest counts.
        var bundle = Path.Combine(export, "Data for other tools");
        using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(bundle, DataBundleExporter.ManifestFile)));
        foreach (var dataset in manifest.RootElement.GetProperty("datasets").EnumerateArray())
        {
            Assert.Equal("Exported", dataset.GetProperty("status").GetString());
            var lines = await File.ReadAllLinesAsync(Path.Combine(bundle, dataset.GetProperty("file").GetString()!));
            Assert.NotEmpty(lines);
            Assert.Equal(dataset.GetProperty("records").GetInt64(), lines.Length);
        }
        var calls = await session.Session.Categories.Find<ICallHistoryProvider>()!.ListAsync(default);
        var written = (await File.ReadAllLinesAsync(Path.Combine(bundle, "calls.jsonl"))).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal(calls.Select(call => call.Address).Order(), written.Select(call => call.GetProperty("number").GetString()).Order());

        Assert.True(File.Exists(Path.Combine(export, "Browsers", "index.html")));
        Assert.Contains("<a ", await File.ReadAllTextAsync(Path.Combine(export, "Browsers", "Bookmarks.html")));

        // The long memo is saved whole, beside the other two.
        var memos = Directory.GetFiles(Path.Combine(export, "Voice Memos", "Recordings"));
        Assert.Equal(3, memos.Length);
        Assert.Contains(memos, path => new FileInfo(path).Length == 65 << 20);
    });

    /// <summary>Makes the first voice memo 65 MiB long, in its file and in its Manifest.db record.</summary>
    private const string LongMemo = """
        import os, plistlib, sqlite3, sys
        db = sqlite3.connect(os.path.join(sys.argv[1], "Manifest.db"))
        file_id, blob = db.execute("SELECT fileID, file FROM Files WHERE relativePath LIKE 'Recordings/%.m4a' ORDER BY relativePath").fetchone()
        archive = plistlib.loads(blob)
        next(o for o in archive["$objects"] if isinstance(o, dict) and "Size" in o)["Size"] = 65 << 20
        db.execute("UPDATE Files SET file = ? WHERE fileID = ?", (plistlib.dumps(archive, fmt=plistlib.FMT_BINARY), file_id))
        db.commit()
        os.truncate(os.path.join(sys.argv[1], file_id[:2], file_id), 65 << 20)
        """;

    /// <summary>The unencrypted backup the sample maker in ../shared writes.</summary>
    private string SampleBackup()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "shared", "sample-backup", "make-sample-backup")))
        {
            folder = folder.Parent!;
        }
        using var maker = Process.Start("python3", [Path.Combine(folder.FullName, "shared", "sample-backup", "make-sample-backup"), Path.Combine(_root, "samples")]);
        maker.WaitForExit();
        Assert.Equal(0, maker.ExitCode);
        return Path.Combine(_root, "samples", "00008110-000A1B2C3D4E5F60");
    }
}
