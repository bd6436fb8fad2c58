using Avalonia.Media.Imaging;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Turns an image file's bytes into a picture, scaled to a width when one is given.</summary>
public interface IImageDecoder
{
    /// <summary>The picture, or null when the bytes are not an image this decoder reads.</summary>
    Task<Bitmap?> DecodeAsync(string fileName, ReadOnlyMemory<byte> bytes, int? decodeWidth,
        CancellationToken cancellationToken = default);
}
