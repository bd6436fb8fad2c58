using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Library;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The banner for a restore the last run of Valdetec left unfinished: one that was in flight and one
/// that is past its backup but was never verified. What the text says depends on how far the restore got.
/// </summary>
public sealed partial class RestoreInterruptionViewModel : ViewModelBase
{
    private readonly InterruptedRestore _interrupted;
    private readonly Func<string, Task> _reveal;
    private readonly Func<Guid, Task> _acknowledge;

    public RestoreInterruptionViewModel(InterruptedRestore interrupted, Func<string, Task> reveal, Func<Guid, Task> acknowledge)
    {
        ArgumentNullException.ThrowIfNull(interrupted);
        _interrupted = interrupted;
        _reveal = reveal;
        _acknowledge = acknowledge;
    }

    /// <summary>Raised once the notice is acknowledged; the page that owns it takes it back.</summary>
    public event EventHandler? Dismissed;

    /// <summary>The operation whose record this banner is read from and acknowledges.</summary>
    public Guid OperationId => _interrupted.OperationId;

    /// <summary>
    /// Name is the mid-sentence form and Subject is the form that starts a sentence. Both fall back
    /// when the device name is null.
    /// </summary>
    private string Name => _interrupted.DeviceName ?? "your iPhone";

    private string Subject => _interrupted.DeviceName ?? "Your iPhone";

    /// <summary>
    /// Shown in local time as day and month only, for example "3 March", without a year.
    /// </summary>
    private string When => _interrupted.LastRecordedAt.ToLocalTime().ToString("d MMMM", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Only InCertainty reads "did not finish". Every other kind reads "was not checked".
    /// </summary>
    public string Title =>
        _interrupted.Kind == RestoreInterruption.InCertainty
            ? $"The restore to {Name} on {When} did not finish"
            : $"The restore to {Name} on {When} was not checked";

    public string Body
    {
        get
        {
            // The folder can be unknown, and the text must not refer to a folder the banner cannot show.
            var safety = _interrupted.SafetyFolder is { } folder
                ? $"Your safety backup from {SafetyTime} is in {folder}."
                : "The safety backup Valdetec made first is in the Library.";

            return _interrupted.Kind == RestoreInterruption.InCertainty
                ? $"Valdetec closed while it was sending the backup, so {Name} may be only partly restored. "
                    + $"{safety} To put it back the way it was, restore that backup to it with Everything."
                : $"{Subject} received the restore, but Valdetec closed before it could make the backup that checks it. "
                    + $"Back it up from its page to check it. {safety} "
                    + "If anything looks wrong, restore that backup to it with Everything.";
        }
    }

    /// <summary>
    /// With no time recorded, this reads "Your safety backup from before the restore".
    /// </summary>
    private string SafetyTime => _interrupted.SafetyMadeAt?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "before the restore";

    /// <summary>
    /// When there is no folder, the show command does nothing, so the view can use this to hide it.
    /// </summary>
    public bool HasSafetyFolder => _interrupted.SafetyFolder is not null;

    [RelayCommand]
    private Task ShowSafetyBackupAsync()
        => _interrupted.SafetyFolder is { } folder ? _reveal(folder) : Task.CompletedTask;

    [RelayCommand]
    private async Task DismissAsync()
    {
        // Dismissed is raised only after the acknowledgement completes. If it throws, the banner
        // stays.
        await _acknowledge(_interrupted.OperationId).ConfigureAwait(true);
        Dismissed?.Invoke(this, EventArgs.Empty);
    }
}
