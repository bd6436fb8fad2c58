using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class PhotosView : UserControl
{
}
