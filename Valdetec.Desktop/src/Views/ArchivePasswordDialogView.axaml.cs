/*
 * Builds this user control's visual tree from its associated XAML markup at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class ArchivePasswordDialogView : UserControl
{
    public ArchivePasswordDialogView()
    {
        // Child controls exist only after this load runs.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
