using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Code-behind for the "Extract …" dialog. No state lives here — the
/// ViewModel owns every observable so the dialog stays portable and
/// the view stays dumb.
/// </summary>
public sealed partial class ExtractDialogView : UserControl
{
    public ExtractDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired .axaml into this instance; its x:Class must name this type.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
