using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Backup;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The dialog about a backup destination: its title and lead, notes and warnings about the
/// chosen folder, the free space, and a caption over the Start button. With
/// <see cref="Problem"/> set it explains why the folder cannot be used yet.
/// </summary>
public partial class BackupDestinationDialogViewModel : ObservableObject
{
    /// <summary>Closes the dialog returning true.</summary>
    public static readonly IRelayCommand OkCommand = new GuideCommand(static () => true);

    /// <summary>Closes the dialog returning false.</summary>
    public static readonly IRelayCommand CancelCommand = new GuideCommand(static () => false);

    [ObservableProperty] private bool offersStartNow;

    /// <summary>Offer the encryption choice (Turn on / Change).</summary>
    public bool OffersEncryption { get; init; }

    /// <summary>
    /// Setting a problem is what turns this dialog into a destination check.
    /// </summary>
    public bool IsDestinationCheck => Problem is not null;

    /// <summary>
    /// When encryption is offered, a set problem is not reported as one, so the encryption choice
    /// shows instead.
    /// </summary>
    public bool HasProblem => IsDestinationCheck && !OffersEncryption;

    /// <summary>
    /// Expected from the initializer. The null! default only silences the nullable warning.
    /// </summary>
    public string Title { get; init; } = null!;

    /// <summary>Why the folder cannot be used yet.</summary>
    [ObservableProperty] private string? problem;

    /// <summary>Things that deserve attention, shown above the start choice; empty hides them.</summary>
    public IReadOnlyList<PreflightCheck> Warnings { get; init; } = [];

    public bool HasWarnings => Warnings.Count > 0;

    public string Lead { get; init; } = null!;

    /// <summary>The free-space line ("12.4 GB free on this drive").</summary>
    public string? FreeSpaceText { get; init; }

    /// <summary>Notes about the chosen folder; empty hides them.</summary>
    public IReadOnlyList<PreflightCheck> Notes { get; init; } = [];

    public bool HasNotes => Notes.Count > 0;
    [ObservableProperty] private string? destination;

    public string? StartText { get; init; }

    [RelayCommand]
    private void TurnOnEncryption()
    {
        // Closes with true, the same result as Start and OkCommand.
        CloseWith(true);
    }

    [RelayCommand]
    private Task ChangeAsync()
    {
        // Closes with false, the same as CancelCommand. The task is already completed, so the
        // command finishes at once.
        CloseWith(false);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Start()
    {
        CloseWith(true);
    }
}

/// <summary>Whether the backup is encrypted, stated the same way on every screen that shows it.</summary>
public partial class BackupEncryptionViewModel : ObservableObject
{
    public static string RememberedSaved(string name) =>
        $"The files on {name} are encrypted. We saved the decryption key where {name} will download " +
        "it to this device, ready if you ever lose this one. On a new device, sign in with your " +
        "account to download it.";

    public static string RememberedPlain(string name) =>
        $"The files on {name} aren't encrypted. Restores come straight from there, while it's connected.";

    public static string OnName(string name) => $"Encrypt files on {name}";
    public static string OffName(string name) => $"Encrypt files on {name}";

    private bool toggling;

    [ObservableProperty]
    public partial bool IsOn { get; private set; }

    public bool IsOff => !IsOn;

    public string? StateLabel { get; init; }
    public string? StateText { get; init; }
    public string? RememberedText { get; init; }

    /// <summary>
    /// IsOff is computed from IsOn, so it is raised whenever IsOn changes.
    /// </summary>
    partial void OnIsOnChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOff));
    }

    private void Flip()
    {
        // A call made while a flip is under way, for example from a change handler, is ignored, so
        // one call toggles exactly once.
        if (toggling)
        {
            return;
        }

        toggling = true;
        IsOn = !IsOn;
        toggling = false;
    }
}
