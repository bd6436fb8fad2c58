/*
 * Wraps one photo album or folder for a list row, giving its title, a left indent that grows with
 * its depth, a count text that folders leave empty, and an IsOpen flag that this code only stores
 * and exposes for binding.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class PhotoAlbumItemViewModel : ViewModelBase
{
    private const double IndentStep = 18;
    [ObservableProperty] public partial bool IsOpen { get; set; }

    public PhotoAlbumItemViewModel(Core.Categories.PhotoAlbum album)
    {
        Album = album;
        // Each level of depth adds 18 units of left margin, so depth 2 gives 36.
        Indent = new Thickness(album.Depth * IndentStep, 0, 0, 0);
    }

    public Core.Categories.PhotoAlbum Album { get; }
    public string Title => Album.Title;
    public bool IsFolder => Album.Kind == Core.Categories.PhotoAlbumKind.Folder;
    public bool IsAlbum => !IsFolder;
    public Thickness Indent { get; }
    public string CountText => IsFolder ? string.Empty : Services.SizeFormat.Count(Album.ItemCount);
    public string Description => IsFolder ? "Folder “" + Title + "”" : Title + ", " + Services.SizeFormat.Count(Album.ItemCount, "item");
}
