/*
 * Adds a soft hyphen after each backslash and slash so long paths can wrap at separators, and
 * exposes this as a value converter for bindings. The static constructor also registers a class
 * handler for copying from any SelectableTextBlock, which strips those hyphens before text reaches
 * the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Lets selectable paths break after path separators while copies keep the plain text.</summary>
public static class PathText
{
    static PathText()
    {
        Wrapping = new FuncValueConverter<string?, string?>(
            static path => Breakable(path));

        SelectableTextBlock.CopyingToClipboardEvent.AddClassHandler<SelectableTextBlock>(
            CopyPlainPath,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private const char Break = '\u00AD';   // Soft hyphen: render-only, never reaches the clipboard.

    public static IValueConverter Wrapping { get; }

    public static string? Breakable(string? path) =>
        string.IsNullOrEmpty(path)
            ? path
            : path.Replace("\\", "\\" + Break, StringComparison.Ordinal)
                  .Replace("/", "/" + Break, StringComparison.Ordinal);

    /// <summary>Removes the break hints added by <see cref="Breakable"/>.</summary>
    public static string? Plain(string? text) =>
        text?.Replace(Break.ToString(), string.Empty, StringComparison.Ordinal);

    private static void CopyPlainPath(SelectableTextBlock block, RoutedEventArgs e)
    {
        var selected = block.SelectedText;
        // The handler steps in only when the selection contains a soft hyphen and a clipboard is
        // reachable. Otherwise the default copy runs unchanged.
        var clipboard = selected?.Contains(Break, StringComparison.Ordinal) == true
            ? TopLevel.GetTopLevel(block)?.Clipboard : null;
        if (clipboard is null)
        {
            return;
        }

        // Marking the event handled suppresses the default copy, which would carry the hyphens
        // along.
        e.Handled = true;
        clipboard.SetTextAsync(Plain(selected));
    }
}
