/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class ICloudLibraryCard : UserControl
{
    public ICloudLibraryCard()
    {
        InitializeComponent();
    }
}
