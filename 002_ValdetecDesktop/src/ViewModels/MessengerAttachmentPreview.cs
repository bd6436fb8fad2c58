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
    string StatusText);
