/*
 * Plays an in-memory audio clip by decoding it with Media Foundation and sending it to WASAPI
 * output, one clip at a time. Play first ends any earlier playback through Stop, then checks the
 * support predicate. It then builds a read-only stream, a decoder over that stream and an output
 * device, and keeps all three so Position, Duration, Pause, Resume and Stop can reach them. Media
 * Foundation startup is tried once per process under a lock, and IsSupported, the default
 * constructor and the diagnostics check all share that cached result.
 */
using System.Runtime.Versioning;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Valdetec.Desktop.Services;

public sealed class VoicemailPlayer : IAudioClipPlayer
{
    private static readonly object MediaFoundationGate = new();
    /// <summary>
    /// Stays null until the first check, then holds true or false for the rest of the process, so a
    /// failed startup is never retried.
    /// </summary>
    private static bool? _mediaFoundationAvailable;
    private readonly Func<bool> _isSupported;
    private WasapiOut? _output;
    private StreamMediaFoundationReader? _reader;
    private MemoryStream? _bytes;

    public VoicemailPlayer()
        : this(EnsureMediaFoundation)
    {
    }

    /// <summary>
    /// Lets a caller supply its own support check in place of the Media Foundation one.
    /// </summary>
    internal VoicemailPlayer(Func<bool> isSupported)
    {
        ArgumentNullException.ThrowIfNull(isSupported);
        _isSupported = isSupported;
    }

    public static bool IsSupported => EnsureMediaFoundation();

    public static string MissingSupportMessage =>
        "Windows media components are unavailable on this PC. On Windows N/KN, install the Media Feature Pack, or save the .amr file and open it in another player.";

    internal static bool CanDecodeForDiagnostics(ReadOnlyMemory<byte> audio)
    {
        if (!EnsureMediaFoundation())
        {
            return false;
        }

        try
        {
            using var bytes = new MemoryStream(audio.ToArray(), writable: false);
            using var reader = new StreamMediaFoundationReader(bytes);
            var buffer = new byte[4096];
            // Only the first 4096-byte block is decoded: any bytes returned count as decodable,
            // and any exception counts as not decodable.
            return reader.Read(buffer, 0, buffer.Length) > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    public void Play(byte[] audio, Action finished)
    {
        ArgumentNullException.ThrowIfNull(audio);
        // Stop runs before the support check, so earlier playback ends even when this call throws.
        Stop();
        if (!_isSupported())
        {
            // Not swallowed: the caller decides which offline guidance to show.
            throw new NotSupportedException(MissingSupportMessage);
        }

        var bytes = new MemoryStream(audio, writable: false);
        var reader = new StreamMediaFoundationReader(bytes);
        var output = new WasapiOut();
        output.Init(reader);
        output.PlaybackStopped += (_, _) => finished();
        _bytes = bytes;
        _reader = reader;
        _output = output;
        output.Play();
    }

    /// <summary>
    /// Both report zero when nothing has been played or after Stop.
    /// </summary>
    public TimeSpan Position => _reader?.CurrentTime ?? TimeSpan.Zero;

    public TimeSpan Duration => _reader?.TotalTime ?? TimeSpan.Zero;

    public void Pause() => _output?.Pause();

    public void Resume() => _output?.Play();

    public void Stop()
    {
        // The output is released first, then the decoder it pulls from, then the stream under that
        // decoder.
        _output?.Dispose();
        _reader?.Dispose();
        _bytes?.Dispose();
        _output = null;
        _reader = null;
        _bytes = null;
    }

    public void Dispose() => Stop();

    private static bool EnsureMediaFoundation()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        lock (MediaFoundationGate)
        {
            if (_mediaFoundationAvailable is { } available)
            {
                return available;
            }

            try
            {
                MediaFoundationApi.Startup();
                _mediaFoundationAvailable = true;
            }
            catch (Exception)
            {
                _mediaFoundationAvailable = false;
            }

            return _mediaFoundationAvailable.Value;
        }
    }
}
