/*
 * Media filters for photos: all, photos, videos or Live Photos.
 */
namespace Valdetec.Desktop.ViewModels;

public enum PhotoMediaFilter
{
    All,
    Photos,
    Videos,
    LivePhotos
}
