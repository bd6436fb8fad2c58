/*
 * Builds, in code, the Avalonia templates that show tiles as wrapping chip buttons, with a general
 * and an Immich variant. Each button gets its TileViewModel as DataContext and binds its title and
 * highlight to it. It fetches its command from the enclosing UserControl's DataContext and passes
 * the tile itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// Developer page for Photos &amp; Videos: general + Immich controls,
/// current tile state, and a full tile catalog.
/// </summary>
public sealed partial class PhotosView : UserControl
{

    private static ITemplate<Panel?> CreateTilePanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static IDataTemplate CreateGeneralTileTemplate() =>
        new FuncDataTemplate<TileViewModel>((tile, _) =>
        {
            var btn = new Button
            {
                Classes = { "quiet", "chip" }
            };
            // Adds the "accent" class while IsOverlayActive is true and removes it when false.
            btn.BindClass("accent", new Binding("IsOverlayActive"), null);
            btn.Padding = new Thickness(12, 4);
            btn.Margin = new Thickness(0, 0, 6, 6);
            btn.Bind(ContentControl.ContentProperty, new Binding("Title"));
            btn.Bind(Button.CommandProperty, CreatePageCommandBinding("PreviewOverlayCommand"));
            // An empty Binding resolves to the DataContext itself, so the command receives the
            // clicked TileViewModel.
            btn.Bind(Button.CommandParameterProperty, new Binding());
            return btn;
        });

    private static IDataTemplate CreateImmichTileTemplate() =>
        new FuncDataTemplate<TileViewModel>((tile, _) =>
        {
            var btn = new Button
            {
                Classes = { "quiet", "chip" }
            };
            btn.BindClass("accent", new Binding("IsOverlayActive"), null);
            btn.Padding = new Thickness(12, 4);
            btn.Margin = new Thickness(0, 0, 6, 6);
            // Hides the Immich chip while IsAvailable is false, and the WrapPanel leaves no gap
            // for it.
            btn.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));
            btn.Bind(ContentControl.ContentProperty, new Binding("Title"));
            btn.Bind(Button.CommandProperty, CreatePageCommandBinding("PreviewImmichOverlayCommand"));
            btn.Bind(Button.CommandParameterProperty, new Binding());
            return btn;
        });

    /// <summary>
    /// The button's own DataContext is the tile, so the path climbs to the nearest UserControl
    /// ancestor and reads the command from that control's DataContext.
    /// </summary>
    private static Binding CreatePageCommandBinding(string commandName) =>
        new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    private static bool IsTileButton(Button button) =>
        button.Classes.Contains("tileButton");

    /// <summary>
    /// Matching uses reference identity, so a different tile instance with equal values does not
    /// match.
    /// </summary>
    private static bool IsTileButtonFor(Button candidate, TileViewModel tile) =>
        candidate.Classes.Contains("tileButton") && ReferenceEquals(candidate.DataContext, tile);
}
