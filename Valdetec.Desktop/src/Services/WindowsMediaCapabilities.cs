using Avalonia;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Which of Windows' own media components are present, so the window can say
/// — in support-screen words — what can and can't be shown here, and which
/// official add-on to offer. Some Windows configurations, such as N/KN,
/// omit them.
/// </summary>
public sealed record WindowsMediaCapabilities(
    bool HeifDecoderAvailable,
    bool HeifEncoderAvailable,
    bool MediaFoundationAvailable)
{
    /// <summary>The Microsoft Store page for the HEIF Image Extensions.</summary>
    public static Uri HeifExtensionsUri { get; } = new(
        "ms-windows-store://pdp/?ProductId=9PMMSR1CGPWG");

    /// <summary>Windows' App features page, where Optional features live.</summary>
    public static Uri OptionalFeaturesUri { get; } = new("ms-settings:optionalfeatures");

    /// <summary>
    /// The first call may start Media Foundation. Later calls reuse its cached result.
    /// </summary>
    public static WindowsMediaCapabilities Detect() => new(
        ImageDecoder.IsHeifCodecAvailable,
        ImageDecoder.IsHeifEncoderAvailable,
        VoicemailPlayer.IsSupported);

    public string HeifStatus =>
        HeifDecoderAvailable
            ? "Can show iPhone photos (HEIC)"
            : "Can't show HEIC photos on this PC yet";

    /// <summary>
    /// Even without the decoder, the iPhone's previews still show and saves keep the original
    /// bytes.
    /// </summary>
    public string HeifDetail =>
        HeifDecoderAvailable
            ? "Photos open in full quality. Saved photos are always exact copies of the originals."
            : "Photos still show as the iPhone's own previews, and saving copies the original files unchanged. To see the full photos, add Microsoft's HEIF Image Extensions (Windows may also ask for its HEVC Video Extensions).";

    /// <summary>
    /// Each action shows only while its component is missing. It points to HeifExtensionsUri or
    /// OptionalFeaturesUri.
    /// </summary>
    public bool ShowHeifAction => !HeifDecoderAvailable;

    public string AudioStatus =>
        MediaFoundationAvailable
            ? "Can play voicemail and voice memos"
            : "Can't play voicemail or voice memos on this PC";

    public string AudioDetail =>
        MediaFoundationAvailable
            ? "If a recording won't play, its original file can still be saved."
            : "This edition of Windows leaves out media playback. Add Microsoft's Media Feature Pack from Windows' Optional features. The original recordings can still be saved.";

    public bool ShowAudioAction => !MediaFoundationAvailable;
}
