/*
 * Builds the control tree shown for each MessengerNodeViewModel on the expanded messenger surface,
 * plus a horizontal wrap panel. Build_1 returns a data template that calls Build_2 on every use,
 * so each row gets its own fresh controls. Row text binds to the node itself. Commands and brushes
 * come through SurfaceBinding from the DataContext of the enclosing UserControl. Each command
 * receives the node as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using System;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerExpandedSurface : UserControl
{
    private partial class XamlClosure_20
    {
        /// <summary>
        /// The lambda ignores the node and scope arguments because the node reaches the built row
        /// later as its inherited DataContext.
        /// </summary>
        public static object Build_1(IServiceProvider param)
        {
            return new FuncDataTemplate<MessengerNodeViewModel>((node, scope) => (Control)Build_2(param));
        }

        /// <summary>
        /// The binding resolves against the DataContext of the closest ancestor that is a
        /// UserControl, not against the row's node. Hosting the template inside another UserControl
        /// would retarget it. Matching is by property name only, so a DataContext without that name
        /// leaves the bound property at its default.
        /// </summary>
        private static Binding SurfaceBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                Mode = BindingMode.OneWay,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        public static object Build_2(IServiceProvider param)
        {
            // The middle star column takes whatever width the two Auto side buttons leave, and
            // that limit is what lets the title and subtitle trim with an ellipsis.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            grid.Bind(Layoutable.MarginProperty, new Binding(nameof(MessengerNodeViewModel.SleekMessageLanding)) { Mode = BindingMode.OneWay });

            // No column is set for this button, so it stays in column 0.
            var parentsButton = new Button();
            grid.Children.Add(parentsButton);
            parentsButton.Classes.Add("quiet");
            parentsButton.Padding = new Thickness(5, 5, 5, 5);
            parentsButton.Bind(Button.CommandProperty, SurfaceBinding(nameof(MessengerPhoneViewModel.LoadMoreParentsCommand)));
            // An empty path binds the parameter to the row's DataContext, the node itself, so the
            // surface command knows which node it acts on.
            parentsButton.Bind(Button.CommandParameterProperty, new Binding { Mode = BindingMode.OneWay });
            // When the node has no parents, the hidden button takes no layout space and the Auto
            // column shrinks to zero width.
            parentsButton.Bind(Visual.IsVisibleProperty, new Binding(nameof(MessengerNodeViewModel.HasParents)) { Mode = BindingMode.OneWay });
            parentsButton.Content = new TextBlock { Text = "›" };

            var nodeButton = new Button();
            grid.Children.Add(nodeButton);
            Grid.SetColumn(nodeButton, 1);
            nodeButton.Classes.Add("quiet");
            nodeButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            nodeButton.Bind(Button.CommandProperty, SurfaceBinding(nameof(MessengerPhoneViewModel.NavigateToParentCommand)));
            nodeButton.Bind(Button.CommandParameterProperty, new Binding { Mode = BindingMode.OneWay });

            var textStack = new StackPanel();
            nodeButton.Content = textStack;

            var titleText = new TextBlock();
            textStack.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding(nameof(MessengerNodeViewModel.DisplayTitle)) { Mode = BindingMode.OneWay });
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            // Because the brush comes from the surface, every row restyles together when
            // AccentBrush changes.
            titleText.Bind(TextBlock.ForegroundProperty, SurfaceBinding(nameof(MessengerPhoneViewModel.AccentBrush)));

            var subtitleText = new TextBlock();
            textStack.Children.Add(subtitleText);
            subtitleText.FontSize = 10;
            subtitleText.Bind(TextBlock.TextProperty, new Binding(nameof(MessengerNodeViewModel.SubtitleLine)) { Mode = BindingMode.OneWay });
            subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
            subtitleText.Bind(TextBlock.ForegroundProperty, SurfaceBinding(nameof(MessengerPhoneViewModel.SecondaryTextBrush)));

            var childrenButton = new Button();
            grid.Children.Add(childrenButton);
            Grid.SetColumn(childrenButton, 2);
            childrenButton.Classes.Add("quiet");
            childrenButton.Padding = new Thickness(5, 5, 5, 5);
            childrenButton.Bind(Button.CommandProperty, SurfaceBinding(nameof(MessengerPhoneViewModel.LoadMoreChildrenCommand)));
            childrenButton.Bind(Button.CommandParameterProperty, new Binding { Mode = BindingMode.OneWay });
            childrenButton.Bind(Visual.IsVisibleProperty, new Binding(nameof(MessengerNodeViewModel.HasChildren)) { Mode = BindingMode.OneWay });
            ToolTip.SetTip(childrenButton, "Load more");
            childrenButton.Content = new TextBlock
            {
                Text = "More",
                FontSize = 10
            };

            return grid;
        }

        public static object Build_3(IServiceProvider param)
        {
            var panel = new WrapPanel();
            // Setting the orientation at Template priority lets a local value set on the panel
            // override it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
