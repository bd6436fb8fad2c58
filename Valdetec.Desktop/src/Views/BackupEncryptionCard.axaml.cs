/*
 * Avalonia user control whose constructor builds its content by loading the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Valdetec.Desktop.Views;

public sealed partial class BackupEncryptionCard : UserControl
{
    public BackupEncryptionCard()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
