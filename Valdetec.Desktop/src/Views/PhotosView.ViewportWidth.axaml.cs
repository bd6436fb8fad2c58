/*
 * Forwards each size change of the photo area to the page view model as a narrower viewport width.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// 照片浏览界面。代码后置负责 Avalonia 控件树绑定，并把照片区域的可用宽度交给
/// <see cref="PhotosPageViewModel"/> 进行布局计算。
/// </summary>
public sealed partial class PhotosView : UserControl
{

    /// <summary>
    /// Passes the new width minus 16 (e.g. 800 becomes 784); does nothing unless DataContext is a
    /// PhotosPageViewModel.
    /// </summary>
    private void OnPhotosAreaSizeChanged(object sender, SizeChangedEventArgs e)
    {
        (DataContext as PhotosPageViewModel)?.SetViewportWidth(e.NewSize.Width - 16d);
    }
}
