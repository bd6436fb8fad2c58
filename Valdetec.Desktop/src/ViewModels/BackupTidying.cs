using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>What a review can do with its marked items.</summary>
internal sealed record BackupTidying(
    Func<string, Task> Reveal,
    IDialogHost Dialogs,
    BackupRecycler Recycler,
    Action? ScanLocationsChanged = null);
