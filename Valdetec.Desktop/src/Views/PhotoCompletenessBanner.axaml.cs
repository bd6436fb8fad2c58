/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class PhotoCompletenessBanner : UserControl
{
    public PhotoCompletenessBanner()
    {
        // Builds the control tree from the markup.
        InitializeComponent();
    }
}
