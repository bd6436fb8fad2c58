using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One person on the People page, reduced to name, photo count, and a thumbnail cut
/// square around their face: a card is small, and cutting it here keeps the full people list
/// cheap, since the stored face is the square around the person's eyes.</summary>
public sealed partial class PhotoPersonViewModel : ViewModelBase
{
    /// <summary>Decoded size of the cropped face, in pixels: enough for the page's 88-DIP
    /// circles on a high-DPI display, cheap enough to hold hundreds at once.</summary>
    private const int FacePixels = 96;

    private readonly ThumbnailLoader _thumbnails;
    private readonly Action<PhotoPersonViewModel> _picked;
    private readonly CancellationToken _lifetime;
    private bool _faceRequested;
    private Bitmap? _face;

    internal PhotoPersonViewModel(PhotoPerson person, ThumbnailLoader thumbnails,
        Action<PhotoPersonViewModel> picked, CancellationToken lifetime)
    {
        Person = person;
        _thumbnails = thumbnails;
        _picked = picked;
        _lifetime = lifetime;
    }

    /// <summary>The clustered face being shown: its name, photo count, and face square.</summary>
    public PhotoPerson Person { get; }

    /// <summary>The name, or <c>"Unnamed person"</c> for a cluster without one.</summary>
    public string Label => Person.Name ?? "Unnamed person";

    /// <summary>True when the cluster has been named, which puts a tag in the circle's corner.</summary>
    public bool IsNamed => Person.Name is not null;

    /// <summary>How many photos the person is in, the way a listing shows it.</summary>
    public string CountText => SizeFormat.Count(Person.PhotoCount);

    /// <summary>The spoken label: the name followed by the number of items.</summary>
    public string Description => $"{Label}, {SizeFormat.Count(Person.PhotoCount, "item")}";

    /// <summary>Held while the page is choosing two faces to merge, to stamp them with the order.</summary>
    [ObservableProperty]
    private bool _isPicked;

    /// <summary>
    /// This runs on both picking and unpicking, so the page sees every change.
    /// </summary>
    partial void OnIsPickedChanged(bool value) => _picked(this);

    /// <summary>True once the face thumbnail has been read, so seeing the circle can start it.</summary>
    internal bool FaceRequested => _faceRequested;

    /// <summary>The cropped face, or null while it is loading. Visible cards are the only ones
    /// that ask, so a corpus of thousands of people never decodes thousands of faces up front.</summary>
    public Bitmap? Face
    {
        get
        {
            // The flag is set before the load starts so that repeated reads during binding start
            // only one load. The getter returns null at first, and the face arrives later through
            // the change notification.
            if (!_faceRequested)
            {
                _faceRequested = true;
                _ = LoadFaceAsync();
            }
            return _face;
        }
    }

    private async Task LoadFaceAsync()
    {
        var face = Person.Face;
        // A person with no face square keeps the flag set, so no later read retries and the card
        // stays without a picture.
        if (face is null || _lifetime.IsCancellationRequested)
            return;

        try
        {
            // No uniform size: the thumbnail is decoded at the picture's own pixel size, and
            // the crop below arrives at FacePixels.
            var picture = await _thumbnails.LoadAsync(
                "CameraRollDomain", face.Photo.ThumbnailRelativePath, _lifetime).ConfigureAwait(true);
            if (picture is null || _lifetime.IsCancellationRequested)
                return;

            // ConfigureAwait(true) resumes on the getter's context, so the bitmap is stored and
            // announced there.
            _face = Cut(picture, face);
            OnPropertyChanged(nameof(Face));
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>The square of a thumbnail that the face's square covers, in display
    /// resolution: the stored square is the picture's own pixels, and the thumbnail's aren't
    /// them, but its aspect ratio is the picture's, so the same fractions locate the same
    /// eyes on it.</summary>
    internal static Bitmap Cut(Bitmap picture, PhotoFace face)
    {
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(face);

        var pixels = picture.PixelSize;
        var (x, y, size) = PhotoFaces.CropSquare(
            pixels.Width, pixels.Height, face.CenterX, face.CenterY, face.Size);
        // The crop is in pixels, but the source rectangle is in the bitmap's DIPs. For example, a
        // 640-pixel-wide thumbnail at 192 DPI is 320 DIPs wide, so the ratio is 0.5 and a crop at
        // x = 100 pixels becomes 50.
        var ratio = picture.Size.Width / pixels.Width;
        var ratioY = picture.Size.Height / pixels.Height;
        // With no DPI given, the target is at 96 DPI, so the 96-DIP destination rectangle fills
        // exactly FacePixels pixels.
        var target = new RenderTargetBitmap(new PixelSize(FacePixels, FacePixels));

        // The context is disposed before the target is returned, which ends the drawing.
        using var context = target.CreateDrawingContext();
        context.DrawImage(picture,
            new Rect(x * ratio, y * ratioY, size * ratio, size * ratioY),
            new Rect(0, 0, FacePixels, FacePixels));

        return target;
    }
}
