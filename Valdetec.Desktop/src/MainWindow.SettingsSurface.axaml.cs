/*
 * Builds the controls MainWindow can host: an empty placeholder panel and a settings view that
 * stays findable by name.
 */
using Avalonia.Controls;
using Valdetec.Desktop.Views;

namespace Valdetec.Desktop;

public sealed partial class MainWindow : Window
{
    private static Control BuildEmptyPanel()
    {
        return new StackPanel();
    }

    private Control BuildSettingsSurface()
    {
        var settingsSurface = new SettingsView { Name = "SettingsSurface" };
        // Registration is skipped when the window has no name scope.
        NameScope.GetNameScope(this)?.Register("SettingsSurface", settingsSurface);
        return settingsSurface;
    }
}
