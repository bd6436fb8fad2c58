using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Desktop.Services;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One recording inside a conversation: its own attachment, its own press.</summary>
public sealed partial class MessageAudioViewModel : ViewModelBase
{
    private readonly MessageAudioPlayback _playback;

    internal MessageAudioViewModel(MessageAttachment attachment, MessageAudioPlayback playback)
    {
        Attachment = attachment;
        _playback = playback;
    }

    public MessageAttachment Attachment { get; }

    /// <summary>True while this clip is the one playing.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPause), nameof(PlayTooltip))]
    public partial bool IsPlaying { get; set; }

    /// <summary>True while the clip is being read out of the backup.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PlayPauseCommand))]
    public partial bool IsLoading { get; set; }

    /// <summary>Why this clip cannot be played here; <c>null</c> when it can.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem)),
     NotifyCanExecuteChangedFor(nameof(PlayPauseCommand))]
    public partial string? Problem { get; set; }

    public bool HasProblem => Problem is not null;

    /// <summary>0 to 1 through the clip; 0 when the length is unknown.</summary>
    [ObservableProperty]
    public partial double Progress { get; set; }

    /// <summary>How far through the clip is playing, such as "0:32 / 1:12".</summary>
    [ObservableProperty]
    public partial string PositionText { get; set; } = string.Empty;

    public bool ShowPause => IsPlaying;

    public string PlayTooltip => IsPlaying ? "Pause" : "Play here";

    /// <summary>The clip's real length, known once the player reports it.</summary>
    internal TimeSpan Duration { get; private set; }

    /// <summary>
    /// Disabled while the clip is being read, so a second press cannot start a parallel read.
    /// </summary>
    private bool CanPlayPause() => !HasProblem && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanPlayPause))]
    private Task PlayPause() => _playback.ToggleAsync(this);

    /// <summary>Where the playback is, shown under the message while it plays.</summary>
    internal void ShowPosition(TimeSpan position, TimeSpan duration)
    {
        // A zero or negative length is ignored, so a length reported once is kept, including
        // through the reset on stop.
        if (duration > TimeSpan.Zero)
        {
            Duration = duration;
        }

        // Until a length is known there is no progress fraction, only elapsed time, and the text
        // stays blank at zero.
        if (Duration <= TimeSpan.Zero)
        {
            Progress = 0;
            PositionText = position > TimeSpan.Zero ? Clock(position) : string.Empty;
            return;
        }

        // Capping the position at the length keeps Progress at most 1. For example, 75 s into a 72
        // s clip shows "1:12 / 1:12".
        var shown = position > Duration ? Duration : position;
        Progress = shown.TotalSeconds / Duration.TotalSeconds;
        PositionText = Clock(shown) + " / " + Clock(Duration);
    }

    /// <summary>
    /// Hours appear only from one hour up: 72 s gives "1:12", and 3725 s gives "1:02:05".
    /// </summary>
    private static string Clock(TimeSpan time) =>
        time.TotalHours >= 1
            ? time.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture)
            : time.ToString("m\\:ss", CultureInfo.InvariantCulture);
}
