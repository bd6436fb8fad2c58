using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The read-only detail panel for one selected row.</summary>
public sealed partial class FileDetailsViewModel : ViewModelBase
{
    private readonly BackupSession _session;

    /// <summary>Starts a details view for a row and the open backup that owns it.</summary>
    public FileDetailsViewModel(BackupEntry entry, BackupSession session)
    {
        // Both are rejected here so every computed property below can read Entry and _session
        // without null checks.
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(session);
        Entry = entry;
        _session = session;
    }

    /// <summary>The selected row, for the toolbar and the context menu.</summary>
    public BackupEntry Entry { get; }

    /// <summary>The file's last path component.</summary>
    public string Name => Entry.Name;

    // --- What it is ---------------------------------------------------------

    /// <summary>"JPEG file", "Folder", "Link" — what the row is, in words.</summary>
    public string TypeText => new FileRowViewModel(Entry).TypeText;

    /// <summary>The backup domain the row belongs to, such as CameraRollDomain.</summary>
    public string Domain => Entry.Domain;

    /// <summary>The file's path inside its domain.</summary>
    public string RelativePath =>
        string.IsNullOrEmpty(Entry.RelativePath) ? "—" : Entry.RelativePath;

    /// <summary>The content's 40-hex-digit file ID, for the rows that have content.</summary>
    public string FileIdText => Entry.FileId?.Hex ?? "—";

    // --- How big and when ---------------------------------------------------

    /// <summary>The row's own weight; a folder's is the sum of its descendant files.</summary>
    public string SizeText => Entry.IsContainer
        ? $"{SizeFormat.Bytes(Entry.Size)} in {SizeFormat.Count(Entry.FileCount)} files"
        : SizeFormat.Bytes(Entry.Size);

    /// <summary>When the phone last recorded the file changing, if it did.</summary>
    public string ModifiedText => SizeFormat.DateTime(Entry.Modified);

    /// <summary>The recorded permissions; "—" if none were recorded.</summary>
    public string ModeText => Entry.Mode == 0 ? "—" : SizeFormat.Mode(Entry.Mode);

    // --- Protection ---------------------------------------------------------

    /// <summary>
    /// How the file is protected: the protection class when the row records a key,
    /// otherwise whether the backup as a whole is encrypted.
    /// </summary>
    public string ProtectionText => Entry.HasKey
        ? $"Encrypted (protection class {Entry.ProtectionClass})"
        : _session.Descriptor.IsEncrypted ? "No key recorded" : "Not encrypted";

    /// <summary>The lock icon matching <see cref="ProtectionText"/>.</summary>
    public Symbol ProtectionSymbol => Entry.HasKey ? Symbol.LockClosed : Symbol.LockOpen;

    // --- The blob -----------------------------------------------------------

    /// <summary>Only files have content; folders, links and devices never do.</summary>
    public bool IsFile => Entry.Kind == NodeKind.File;

    /// <summary>The checker's verdict, as a sentence.</summary>
    [ObservableProperty]
    public partial string ContentStatus { get; set; } = "Checking…";

    /// <summary>
    /// The row's content verdict; <see cref="ContentAvailability.NotApplicable"/>
    /// for rows without content once <see cref="LoadAsync"/> has run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContentIsReadable), nameof(ContentIsRecoverable),
        nameof(ContentIsLost), nameof(ContentNeedsAttention), nameof(ContentSymbol))]
    public partial ContentAvailability Availability { get; set; }

    /// <summary>The row's content can be loaded when it is present in some form.</summary>
    public bool ContentIsReadable => Availability is
        ContentAvailability.Available or ContentAvailability.Empty;

    /// <summary>The row's content can be copied out or opened.</summary>
    public bool ContentIsRecoverable => Availability == ContentAvailability.Available;

    /// <summary>The row's content is absent for a reason a person can do nothing about.</summary>
    public bool ContentIsLost => Availability is
        ContentAvailability.Missing or ContentAvailability.DeviceBound;

    /// <summary>Something is wrong with the row's content.</summary>
    public bool ContentNeedsAttention => Availability is
        ContentAvailability.Damaged or ContentAvailability.Unknown;

    /// <summary>The content-status icon that matches <see cref="Availability"/>.</summary>
    public Symbol ContentSymbol => Availability switch
    {
        ContentAvailability.Available or ContentAvailability.Empty => Symbol.Checkmark,
        ContentAvailability.Missing or ContentAvailability.Damaged => Symbol.Warning,
        ContentAvailability.DeviceBound => Symbol.PhoneLock,
        ContentAvailability.Unknown => Symbol.Question,
        ContentAvailability.NotApplicable => Symbol.Info,
        _ => Symbol.Clock
    };

    /// <summary>The blob path; unset until the file has an ID.</summary>
    [ObservableProperty]
    public partial string BlobPath { get; set; }

    /// <summary>"Domain/relative/path", what the details panel copies.</summary>
    public string CopyRelativePathText => string.IsNullOrEmpty(Entry.Domain)
        ? Entry.RelativePath
        : $"{Entry.Domain}/{Entry.RelativePath}";

    /// <summary>Fills the panel in.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Only File rows with an ID are checked. A non-file row that carries an ID still counts as
        // having no content.
        if (Entry.FileId is not { } id || !IsFile)
        {
            // Setting Availability also raises change notifications for the ContentIs* flags and
            // ContentSymbol, so the panel swaps its icon and actions in one step.
            Availability = ContentAvailability.NotApplicable;
            // Every container row reads "Folder", including backup, category and domain rows. Any
            // other row without content reads "No content".
            ContentStatus = Entry.IsContainer ? "Folder" : "No content";
            return;
        }

        // This is set before the check so the path still shows when the check fails or is
        // cancelled.
        BlobPath = _session.Files.GetBlobPath(id);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the observable properties
            // below are set on the UI thread the bindings listen on.
            var status = await CatalogTask.Run(token => _session.Files.GetBlobStatusAsync(id, token), cancellationToken)
                .ConfigureAwait(true);
            // A check can finish without throwing after cancellation. Its result is dropped, so
            // the panel never shows a verdict for a row it no longer holds. ContentStatus stays
            // "Checking…".
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // Partial counts as Available because the content can still be recovered. Only the
            // status text reports the size mismatch.
            Availability = status.Health switch
            {
                BlobHealth.Available => ContentAvailability.Available,
                BlobHealth.Partial => ContentAvailability.Available,
                BlobHealth.Empty => ContentAvailability.Empty,
                BlobHealth.Missing => ContentAvailability.Missing,
                BlobHealth.Damaged => ContentAvailability.Damaged,
                BlobHealth.DeviceBound => ContentAvailability.DeviceBound,
                _ => ContentAvailability.Unknown
            };
            // Damaged and Partial both report on-disk and expected sizes. Partial words the
            // mismatch as a change on the phone, not as damage. The fallback arm covers every
            // health value not listed here.
            ContentStatus = status.Health switch
            {
                BlobHealth.Available => "Available",
                BlobHealth.Partial => "Available — the phone changed this file after the backup recorded its size " +
                                      $"({SizeFormat.Bytes(status.BlobLength)} on disk, {SizeFormat.Bytes(status.ExpectedSize)} recorded)",
                BlobHealth.Empty => "Empty file",
                BlobHealth.Missing => "The content is missing from this backup",
                BlobHealth.Damaged => $"Damaged: {SizeFormat.Bytes(status.BlobLength)} on disk, {SizeFormat.Bytes(status.ExpectedSize)} expected",
                BlobHealth.DeviceBound => "Locked to the original device and cannot be read from the backup",
                _ => "Not listed in this backup's file list"
            };
        }
        catch (OperationCanceledException)
        {
            // the selection moved on; there is nothing to show here anymore
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // a failed check is not a verdict — never let it read as "Damaged"
            Availability = ContentAvailability.Unknown;
            // Only a BackupException's message is shown as written. Any other exception gets a
            // fixed sentence, so its message never reaches the panel.
            ContentStatus = ex is BackupException badBackup
                ? badBackup.Message
                : "Valdetec couldn't check this file's content.";
        }
    }
}
