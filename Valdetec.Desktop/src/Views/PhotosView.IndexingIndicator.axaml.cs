/*
 * Builds a centered, non-interactive indexing indicator: a thin indeterminate progress bar above a
 * muted status line whose text follows the enclosing view's model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Valdetec.Desktop.Views;

public sealed partial class PhotosView : UserControl
{
    private static Control BuildIndexingIndicator()
    {
        var panel = new StackPanel();
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Margin = new Thickness(0, 18, 0, 12);
        panel.Spacing = 7;
        // Hit testing is off, so pointer input passes through the indicator.
        panel.IsHitTestVisible = false;
        {
            var progress = new ProgressBar();
            panel.Children.Add(progress);
            progress.Width = 150;
            progress.Height = 3;
            progress.IsIndeterminate = true;
        }
        {
            var status = new TextBlock();
            panel.Children.Add(status);
            status.Classes.Add("muted");
            status.HorizontalAlignment = HorizontalAlignment.Center;
            // The ancestor lookup resolves only once the panel sits under a UserControl, so the
            // text comes from that control's DataContext rather than the panel's own.
            status.Bind(TextBlock.TextProperty, new Binding("DataContext.PhotoIndexStatus")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
        }
        return panel;
    }
}
