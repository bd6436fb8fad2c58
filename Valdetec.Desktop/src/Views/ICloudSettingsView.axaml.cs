using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The Settings section for iCloud Photos: sign-in, staying signed in, and keeping folders in sync.
/// </summary>
public sealed partial class ICloudSettingsView : UserControl
{
    public ICloudSettingsView()
    {
        // Loads the paired markup, whose bindings expect an ICloudSettingsViewModel as
        // DataContext.
        InitializeComponent();
    }
}
