/*
 * Defines, in code, how a record's detail fields are laid out: a horizontal wrap panel of bordered
 * cards, each binding a caption to an item's Label and selectable text to its Value.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class RecordsView : UserControl
{
    /// <summary>
    /// Fields flow left to right and start a new row when the available width runs out.
    /// </summary>
    private static readonly ITemplate<Panel?> DetailFieldsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Typed as object, so items need only Label and Value properties, which are found by binding
    /// path.
    /// </summary>
    private static readonly IDataTemplate DetailFieldTemplate =
        new FuncDataTemplate<object>((_, _) => new Border
        {
            Classes = { "detailField" },
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("Label")
                    },
                    new SelectableTextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Value"),
                        TextWrapping = TextWrapping.Wrap,
                        [!ToolTip.TipProperty] = new Binding("Value")
                    }
                }
            }
        });
}
