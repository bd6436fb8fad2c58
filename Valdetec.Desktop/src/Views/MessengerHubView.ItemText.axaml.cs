/*
 * Creates a TextBlock that shows its own data context as its text.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
    private static TextBlock BuildItemText()
    {
        var textBlock = new TextBlock();
        // A Binding with no path uses the whole DataContext, so the item object itself becomes the
        // text.
        textBlock.Bind(TextBlock.TextProperty, new Binding());
        return textBlock;
    }
}
