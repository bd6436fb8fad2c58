namespace Valdetec.Infrastructure.Messaging;

/// <summary>A picture file type: the extension a saved copy takes, and its MIME type.</summary>
internal sealed record ImageType(string Extension, string MimeType);

/// <summary>What a scan of WeChat's WXGF wrapper found inside it.</summary>
internal abstract record ImageScan
{
    /// <summary>An ordinary picture embedded in the wrapper; Type is null when it could not be named.</summary>
    public sealed record Decoded(ImageType? Type) : ImageScan;

    /// <summary>Nothing inside the wrapper could be classified.</summary>
    public sealed record NotClassified : ImageScan
    {
        public static NotClassified Instance { get; } = new();
    }
}

internal sealed record WxgfScan(ImageScan Image);

/// <summary>
/// Tells a picture's real type from its first bytes. WeChat's own WXGF wrapper is recognised as
/// itself; a scan of its body finds an ordinary JPEG, PNG or GIF copy embedded in it.
/// </summary>
internal static class ImageSniffer
{
    private static readonly ImageType Jpeg = new(".jpg", "image/jpeg");
    private static readonly ImageType Png = new(".png", "image/png");
    private static readonly ImageType Gif = new(".gif", "image/gif");
    private static readonly ImageType Webp = new(".webp", "image/webp");
    private static readonly ImageType Heic = new(".heic", "image/heic");
    private static readonly ImageType Bmp = new(".bmp", "image/bmp");
    private static readonly ImageType Wxgf = new(".wxgf", WeChatMessengerAdapter.WeChatPictureMime);

    public static bool IsWxgf(ReadOnlySpan<byte> bytes) => WeChatPictureConverter.IsWeChatPicture(bytes);

    /// <summary>The type named by the bytes' signature, and the length of that signature.</summary>
    public static (ImageType? Type, int SignatureLength) Classify(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return (Jpeg, 3);
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A])) return (Png, 8);
        if (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8)) return (Gif, 6);
        if (bytes.Length >= 12 && bytes.StartsWith("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8)) return (Webp, 12);
        if (bytes.Length >= 12 && bytes[4..8].SequenceEqual("ftyp"u8) &&
            (bytes[8..12].SequenceEqual("heic"u8) || bytes[8..12].SequenceEqual("heix"u8) || bytes[8..12].SequenceEqual("mif1"u8)))
            return (Heic, 12);
        if (bytes.StartsWith("BM"u8) && bytes.Length >= 14) return (Bmp, 2);
        if (IsWxgf(bytes)) return (Wxgf, 4);
        return (null, 0);
    }

    public static (ImageType? Type, int SignatureLength) Classify(byte[]? bytes)
        => bytes is null ? (null, 0) : Classify(bytes.AsSpan());

    /// <summary>The first JPEG, PNG or GIF picture found after the wrapper's magic.</summary>
    public static WxgfScan ScanWxgf(ReadOnlySpan<byte> bytes)
    {
        if (!IsWxgf(bytes)) return new WxgfScan(ImageScan.NotClassified.Instance);
        for (var offset = 4; offset < bytes.Length - 3; offset++)
        {
            if (bytes[offset] is not (0xFF or 0x89 or (byte)'G')) continue;
            var (type, _) = Classify(bytes[offset..]);
            if (type is not null && type != Wxgf && type != Bmp) return new WxgfScan(new ImageScan.Decoded(type));
        }
        return new WxgfScan(ImageScan.NotClassified.Instance);
    }
}
