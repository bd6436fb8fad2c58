using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using Valdetec.Desktop.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The health page. It owns the bits of the charts that need the
/// operating system: choosing where to save a picture or the graphs, and
/// scrolling a chart into view. Everything else goes through the view model.
/// </summary>
public sealed partial class HealthView : UserControl
{
    private static readonly FilePickerFileType PngPicture = new("PNG picture")
    {
        Patterns = new[] { "*.png" },
        MimeTypes = new[] { "image/png" }
    };

    public HealthView()
    {
        InitializeComponent();
        // Hooks are set on attach, not in the constructor, because DataContext and the TopLevel
        // behind the storage provider may not exist yet. A DataContext of any other type leaves
        // the hooks unset.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is not HealthPageViewModel health)
            {
                return;
            }

            health.Charts.PickPictureFile = PickPictureFileAsync;
            health.Charts.PickGraphsFolder = PickGraphsFolderAsync;
            health.Charts.ScrollTo = ScrollTo;
        };

        // Esc puts an open chart back where it was.
        KeyUp += (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is HealthPageViewModel health
                && health.Charts is { IsDetailOpen: true } charts)
            {
                health.Charts.CloseDetailCommand.Execute(null);
                // Marking the key handled stops Esc reaching parent handlers once it has closed
                // the detail.
                e.Handled = true;
            }
        };
    }

    /// <summary>Scrolls the chart list until the chart being opened or closed is on screen.</summary>
    private void ScrollTo(ViewModelBase target)
    {
        if (ChartScroller.Content is not Visual scroller)
        {
            return;
        }

        // Find the presenter that is showing this chart, and work out where it is in
        // the scroller's coordinates.
        var presenter = ChartScroller.GetVisualDescendants()
            .OfType<ContentPresenter>()
            .FirstOrDefault(p => IsChartPresenter(p, target));
        // TranslatePoint gives null when the presenter and the scroller share no visual root.
        // Either that or no matching presenter leaves the offset as it is.
        if (presenter?.TranslatePoint(default, scroller) is not { } top)
        {
            return;
        }

        // Only the vertical offset moves. A presenter above the content origin, say at Y = -40, is
        // clamped to 0 because a negative offset is not allowed.
        ChartScroller.Offset = new(ChartScroller.Offset.X, Math.Max(0, top.Y));
    }

    /// <summary>
    /// True for the presenter the target chart is shown in when it is on the page. The
    /// detail panel has its own presenter, which would otherwise also answer.
    /// </summary>
    internal static bool IsChartPresenter(ContentPresenter presenter, ViewModelBase target) =>
        ReferenceEquals(presenter.DataContext, target)
        && presenter.FindAncestorOfType<ItemsControl>() is { } items
        && (items.Classes.Contains("chartSections") || items.Classes.Contains("chartParts"));

    /// <summary>Asks for a place to save a picture of the chart.</summary>
    private async Task<string?> PickPictureFileAsync(string suggestedName)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // A platform that cannot save answers null, as if cancelled.
        if (provider is not { CanSave: true })
        {
            return null;
        }

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save chart as a picture",
            SuggestedFileName = suggestedName,
            DefaultExtension = "png",
            FileTypeChoices = new[] { PngPicture },
            ShowOverwritePrompt = true
        }).ConfigureAwait(true);

        // A file with no local path also gives null, the same as a cancelled dialog.
        return file?.TryGetLocalPath();
    }

    /// <summary>Asks which folder the export goes into.</summary>
    private async Task<string?> PickGraphsFolderAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is not { CanPickFolder: true })
        {
            return null;
        }

        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where to save the graphs: a “Health graphs” folder, dated, is made inside it",
            AllowMultiple = false
        }).ConfigureAwait(true);

        // A cancelled picker returns an empty list.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    /// <summary>Where a focused chart is marked: a ring in the accent colour.</summary>
    private static Control BuildChartFocusAdorner()
    {
        var ring = new Border { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Margin = new Thickness(-3) };
        ring.Bind(Border.BorderBrushProperty, ring.GetResourceObservable("AccentBrush"));
        return ring;
    }

    private static Panel BuildSectionLinksPanel() => new WrapPanel();

    /// <summary>A link to one section; choosing it scrolls the page there.</summary>
    private static Control BuildSectionLink(HealthChartSectionViewModel section, INameScope scope)
    {
        var link = new Button { Margin = new Thickness(0, 0, 6, 6), CommandParameter = section };
        link.Classes.Add("quiet");
        link.Bind(ContentControl.ContentProperty, new Binding(nameof(HealthChartSectionViewModel.Title)));
        link.Bind(Button.CommandProperty, new Binding("DataContext.Charts.GoToCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        return link;
    }

    private static Panel BuildSectionsPanel() => new StackPanel { Spacing = 24 };

    /// <summary>One section: its title and count, over its chart cards.</summary>
    private static Control BuildSection(HealthChartSectionViewModel section, INameScope scope)
    {
        var title = new TextBlock();
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(HealthChartSectionViewModel.Title)));
        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        count.Classes.Add("caption");
        count.Bind(TextBlock.TextProperty, new Binding(nameof(HealthChartSectionViewModel.Count)));
        var cards = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildChartPanel),
            ItemTemplate = CreateTemplate<HealthChartCardViewModel>(BuildChartCard),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(HealthChartSectionViewModel.ShownCards)));
        return new StackPanel
        {
            Spacing = 8,
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { title, count } }, cards },
        };
    }

    /// <summary>A card's face: the chart's name, its latest value and day, and its recent line.</summary>
    private static Control BuildChartCardContent()
    {
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(HealthChartCardViewModel.Title)));
        var value = new TextBlock();
        value.Classes.Add("h2");
        value.Bind(TextBlock.TextProperty, new Binding(nameof(HealthChartCardViewModel.LatestValue)));
        var unit = new TextBlock { VerticalAlignment = VerticalAlignment.Bottom };
        unit.Classes.Add("caption");
        unit.Bind(TextBlock.TextProperty, new Binding(nameof(HealthChartCardViewModel.LatestUnit)));
        var day = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        day.Classes.Add("caption");
        day.Bind(TextBlock.TextProperty, new Binding(nameof(HealthChartCardViewModel.LatestDay)));
        var line = new SparklineView { Height = 28, Margin = new Thickness(0, 6, 0, 0) };
        line.Bind(SparklineView.ValuesProperty, new Binding(nameof(HealthChartCardViewModel.Recent)));
        line.Bind(SparklineView.IsLineProperty, new Binding(nameof(HealthChartCardViewModel.IsLine)));
        line.Bind(SparklineView.StrokeProperty, new Binding("Look.Brush"));
        return new StackPanel
        {
            Spacing = 2,
            Children = { title, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { value, unit } }, day, line },
        };
    }

    private static Panel BuildRangeOptionsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

    /// <summary>One range a chart can show; the detail's SelectRange command picks it.</summary>
    private static Control BuildRangeOption()
    {
        var option = new Avalonia.Controls.Primitives.ToggleButton();
        option.Bind(ContentControl.ContentProperty, new Binding(nameof(HealthChartRangeOption.Label)));
        option.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new Binding(nameof(HealthChartRangeOption.IsSelected)) { Mode = BindingMode.OneWay });
        option.Bind(Button.CommandProperty, new Binding("DataContext.SelectRangeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        option.Bind(Button.CommandParameterProperty, new Binding());
        return option;
    }
}
