using Avalonia.Media;
using FluentIcons.Common;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Preview is nullable; views must cope with a missing bitmap.
/// </summary>
public sealed record MessengerAttachmentPreview(
    Avalonia.Media.Imaging.Bitmap? Preview,
    MessengerMediaState State,
    string StatusText)
{
    /// <summary>A decoded picture of an attachment whose bytes are in the backup.</summary>
    public static MessengerAttachmentPreview Image(Avalonia.Media.Imaging.Bitmap bitmap) =>
        new(bitmap, MessengerMediaState.Resolved, string.Empty);

    /// <summary>No picture, and why: "This attachment can't be shown: it is not in this backup."</summary>
    public static MessengerAttachmentPreview Unavailable(string reason) =>
        new(null, MessengerMediaState.Missing, "This attachment can't be shown: " + reason);
}
