using System.Runtime.InteropServices;
using Avalonia.Threading;
using Valdetec.Core;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Desktop.Services;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Plays the voice messages in one conversation at a time, out of the loaded backup.
///
/// <para>The recording is read back out of the encrypted backup only when its Play is pressed, and it never
/// leaves the machine: there is no control to save or send it anywhere from here. Playing again while an
/// open conversation's recording still plays carries on from the same place rather than restarting.</para>
/// </summary>
public sealed class MessageAudioPlayback : IDisposable
{
    /// <summary>
    /// The largest recording read back out of a backup to replay: a few minutes of audio in one piece.
    /// </summary>
    internal const long LargestPlayed = 64L * 1024 * 1024;

    private readonly Func<MessageAttachment, CancellationToken, Task<byte[]?>> _read;
    private readonly Func<IAudioClipPlayer> _createPlayer;
    private readonly Func<bool> _isSupported;
    /// <summary>
    /// Cancelled on Dispose, so a read still in progress ends with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private DispatcherTimer? _timer;
    private IAudioClipPlayer? _player;
    private MessageAudioViewModel? _current;
    /// <summary>
    /// Raised by every Stop and every fresh start. Work that resumes after an await with an older
    /// value belongs to a superseded press and is dropped.
    /// </summary>
    private int _generation;
    private bool _disposed;

    internal MessageAudioPlayback(
        Func<MessageAttachment, CancellationToken, Task<byte[]?>> read,
        Func<IAudioClipPlayer>? createPlayer = null,
        Func<bool>? isSupported = null)
    {
        _read = read;
        _createPlayer = createPlayer ?? (() => new VoicemailPlayer());
        _isSupported = isSupported ?? (() => VoicemailPlayer.IsSupported);
    }

    private DispatcherTimer Timer
    {
        get
        {
            if (_timer is null)
            {
                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250),
                };
                // Polls the player every 250 ms, because position is only read here and nothing
                // pushes it.
                _timer.Tick += (_, _) => ShowProgress();
            }

            return _timer;
        }
    }

    internal static string NoMediaText =>
        "Windows media components are unavailable on this PC. On Windows N or KN, install the Media Feature " +
        "Pack, or open the recording in another app.";

    /// <summary>The player for one attachment, when it is a local recording this PC can play.</summary>
    internal MessageAudioViewModel? For(MessageAttachment attachment) =>
        attachment.State == AttachmentState.Available
        && (attachment.IsAudioMessage || AudioClipFormat.IsAudio(attachment.MimeType, attachment.Name))
            ? new MessageAudioViewModel(attachment, this)
            : null;

    internal async Task ToggleAsync(MessageAudioViewModel clip)
    {
        if (_disposed)
        {
            return;
        }

        // Pressing Pause on the recording that is playing just pauses it, keeping the place.
        if (ReferenceEquals(_current, clip) && _player is { } sameClip)
        {
            if (clip.IsPlaying)
            {
                sameClip.Pause();
                _timer?.Stop();
                clip.IsPlaying = false;
            }
            else
            {
                sameClip.Resume();
                Timer.Start();
                clip.IsPlaying = true;
            }

            return;
        }

        // Any other recording starts a fresh read, and stops whichever was playing before.
        Stop();
        if (!_isSupported())
        {
            clip.Problem = NoMediaText;
            return;
        }

        var generation = ++_generation;
        byte[]? bytes;
        clip.IsLoading = true;
        try
        {
            bytes = await _read(clip.Attachment, _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes only from Dispose, so no problem is shown.
            return;
        }
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException)
        {
            clip.Problem = "This recording couldn't be read from the backup.";
            return;
        }
        finally
        {
            // Clears on every exit, including cancellation, which re-enables the command unless a
            // problem was set.
            clip.IsLoading = false;
        }

        // Another press or Dispose may have happened during the read.
        if (generation != _generation || _disposed)
        {
            return;
        }

        if (bytes is null)
        {
            clip.Problem =
                "This recording isn't in this backup, or is too big to play here. Open it in another app.";
            return;
        }

        // Prepare runs off the UI thread. The same staleness check follows because another press
        // can land meanwhile.
        var prepared = await Task.Run(() => AudioClipFormat.Prepare(bytes)).ConfigureAwait(true);
        if (generation != _generation || _disposed)
        {
            return;
        }

        if (prepared.Audio is not { } playable)
        {
            clip.Problem = prepared.Problem;
            return;
        }

        try
        {
            // One player is reused across clips and is disposed only in Dispose.
            _player ??= _createPlayer();
            _player.Play(
                playable,
                () => Dispatcher.UIThread.Post(() => Finished(clip, generation)));
        }
        catch (Exception ex)
            when (ex is COMException or InvalidOperationException or ArgumentException
                or IOException or NotSupportedException)
        {
            Log.Information(ex, "A recording in Messages could not be played.");
            clip.Problem = "Windows couldn't play this recording. Open it in another app.";
            return;
        }

        // Set only after Play succeeds, so a failed start leaves no clip current.
        _current = clip;
        clip.IsPlaying = true;
        // Shows the position at once instead of after the first 250 ms tick.
        ShowProgress();
        Timer.Start();
    }

    public void Stop()
    {
        _generation++;
        _timer?.Stop();
        _player?.Stop();
        if (_current is { } previous)
        {
            previous.IsPlaying = false;
            // Resets progress. A clip whose length is known then reads like "0:00 / 1:12".
            previous.ShowPosition(TimeSpan.Zero, TimeSpan.Zero);
        }

        _current = null;
    }

    private void Finished(MessageAudioViewModel clip, int generation)
    {
        if (generation != _generation || !ReferenceEquals(_current, clip))
        {
            return;
        }

        Stop();
    }

    private void ShowProgress()
    {
        if (_current is { } clip && _player is { } player)
        {
            clip.ShowPosition(player.Position, player.Duration);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancels before stopping, so an awaiting read unwinds instead of starting playback.
        _lifetime.Cancel();
        Stop();
        _player?.Dispose();
        _player = null;
        _lifetime.Dispose();
    }
}
