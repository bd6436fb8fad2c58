namespace Valdetec.Desktop.Services;

/// <summary>Plays one audio clip at a time, for the voice message and voicemail players.</summary>
public interface IAudioClipPlayer : IDisposable
{
    /// <summary>Stops any clip playing and starts this one; <paramref name="finished"/> runs when it ends.</summary>
    void Play(byte[] audio, Action finished);

    void Pause();

    void Resume();

    void Stop();

    TimeSpan Position { get; }

    TimeSpan Duration { get; }
}
