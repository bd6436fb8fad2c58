using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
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
}
