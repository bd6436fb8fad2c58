using System.IO;
using Valdetec.Core.Activity;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The files behind one person's history: the attachments of their messages and the photos and
/// videos of them, copied out of the backup into a folder beside the saved history, so the
/// history can link each record to its files.
/// </summary>
internal sealed class PersonHistoryMedia
{
    /// <summary>A history saved without files: the timeline's own export.</summary>
    public static PersonHistoryMedia None { get; } = new(null, string.Empty, string.Empty);

    private readonly BackupSession? _session;
    private readonly string _folder;
    private readonly string _filesFolder;
    private readonly Dictionary<int, List<PersonHistoryFile>> _files = [];
    private readonly ExportNames _names = new();

    /// <param name="folder">Where the history file is saved.</param>
    /// <param name="filesFolder">The name of the folder beside it that receives the files.</param>
    public PersonHistoryMedia(BackupSession? session, string folder, string filesFolder)
    {
        _session = session;
        _folder = folder;
        _filesFolder = filesFolder;
    }

    /// <summary>Whether any record has a file, saved or not.</summary>
    public bool HasFiles => _files.Count > 0;

    /// <summary>Files copied.</summary>
    public int Saved { get; private set; }

    /// <summary>Files named but not copied, each with its reason.</summary>
    public int Missing { get; private set; }

    /// <summary>The files of the record at <paramref name="index"/> in the log.</summary>
    public IReadOnlyList<PersonHistoryFile> FilesOf(int index) =>
        _files.TryGetValue(index, out var files) ? files : [];

    /// <summary>
    /// Copies the files of every record in the view. The demo keeps its ten-file limit: later
    /// files are named with that reason.
    /// </summary>
    /// <param name="progress">Records done and records in all, after each record.</param>
    public async Task SaveAsync(ActivityView view, Action<int, int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (_session is null)
            return;

        var messages = _session.Categories.Find<IMessagesProvider>();
        var photos = _session.Categories.Find<IPhotosProvider>();
        Dictionary<long, PhotoAsset>? assets = null;
        var target = Path.Combine(_folder, _filesFolder);

        for (var position = 0; position < view.Count; position++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var index = view.Indices[position];
            switch (view.Log.Locate(index))
            {
                case MessageTarget message when messages is not null && view.Log.Events[index].Is(ActivityTraits.Attachment):
                    var page = await messages.GetMessagesAroundAsync(message.ChatRowId, message.RowId, 0, 0, cancellationToken).ConfigureAwait(false);
                    var found = page.Messages.FirstOrDefault(item => item.RowId == message.RowId);
                    foreach (var attachment in found?.Attachments ?? [])
                        await CopyAsync(index, target, attachment.Name, attachment.Domain, attachment.RelativePath, cancellationToken).ConfigureAwait(false);
                    break;
                case PhotoTarget photo when photos is not null:
                    assets ??= (await photos.ListAssetsAsync(PhotoScope.All, cancellationToken).ConfigureAwait(false))
                        .GroupBy(asset => asset.Id).ToDictionary(group => group.Key, group => group.First());
                    if (assets.TryGetValue(photo.AssetId, out var asset))
                        await CopyAsync(index, target, asset.FileName, asset.Recovery?.Domain ?? "CameraRollDomain", asset.OriginalRelativePath, cancellationToken).ConfigureAwait(false);
                    break;
            }
            progress(position + 1, view.Count);
        }
    }

    /// <summary>Removes the files folder of a save that stopped, with whatever it holds.</summary>
    public void RemoveFolder()
    {
        if (_filesFolder.Length == 0)
            return;
        var target = Path.Combine(_folder, _filesFolder);
        try
        {
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(exception, "The files folder of a stopped save could not be removed.");
        }
    }

    private async Task CopyAsync(int index, string target, string name, string domain, string? relativePath, CancellationToken cancellationToken)
    {
        if (!_files.TryGetValue(index, out var files))
            _files[index] = files = [];
        var shown = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(relativePath ?? string.Empty) : name;

        if (Saved >= DemoRules.ItemsPerExport)
        {
            Missing++;
            files.Add(new PersonHistoryFile(shown, null!, $"{DemoRules.ProductName} saves up to {DemoRules.ItemsPerExport} files at a time"));
            return;
        }

        BackupEntry? entry = string.IsNullOrEmpty(relativePath)
            ? null
            : await _session!.Catalog.FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            Missing++;
            files.Add(new PersonHistoryFile(shown, null!, "not in this backup"));
            return;
        }

        Directory.CreateDirectory(target);
        var fileName = _names.Claim(target, ExportFiles.SafeName(shown));
        try
        {
            await using var source = await _session!.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            await ExportFiles.CopyAsync(source, Path.Combine(target, fileName), entry.Modified, cancellationToken).ConfigureAwait(false);
            Saved++;
            files.Add(new PersonHistoryFile(shown, _filesFolder + "/" + fileName, string.Empty));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Valdetec.Core.Errors.BackupException)
        {
            Missing++;
            files.Add(new PersonHistoryFile(shown, null!, "could not be read from the backup"));
        }
    }
}
