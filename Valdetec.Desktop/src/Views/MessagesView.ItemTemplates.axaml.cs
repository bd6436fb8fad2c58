/*
 * Builds, in code, the item templates and item panels that the messages view uses for two lists:
 * conversations and the messages of a conversation. Each template is typed for any object and
 * binds by property name, so it works with whatever item the list hands it. A conversation item is
 * a button that shows a title, a last-message preview and a time, and runs an open command on the
 * view's data context. A message item is a row with a round avatar or initials beside the sender
 * name and the wrapped message text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class MessagesView : UserControl
{
    internal static readonly IDataTemplate ConversationItemTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Classes.Add("quiet");
            // The item's own DataContext is the conversation, so the command is looked up on the
            // DataContext of the nearest ancestor UserControl instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenConversationCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // A path-less binding passes the bound item itself, so the command receives the
            // clicked conversation.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel { Spacing = 1 };
            button.Content = content;

            var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            // The preview and the time sit side by side, 8 units apart, under the title.
            var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(details);

            var preview = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            preview.Classes.Add("caption");
            preview.Bind(TextBlock.TextProperty, new Binding("LastMessagePreview"));
            details.Children.Add(preview);

            var time = new TextBlock();
            time.Classes.Add("caption");
            time.Classes.Add("numeric");
            time.Bind(TextBlock.TextProperty, new Binding("LastMessageTime"));
            details.Children.Add(time);

            return button;
        });

    /// <summary>
    /// A virtualizing panel creates controls mainly for the items in view, which keeps long
    /// conversation lists light.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> ConversationItemsPanel =
        new(() => new VirtualizingStackPanel());

    internal static readonly IDataTemplate MessageItemTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10
            };
            // Each row's margin comes from the item's Margin property, so the spacing between
            // messages is set per item.
            row.Bind(Layoutable.MarginProperty, new Binding("Margin"));

            // A corner radius of 16 is half of the 32 width, which turns the border into a circle.
            var circle = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16)
            };
            circle.Classes.Add("contactCircle");
            row.Children.Add(circle);

            // Avatar and initials share one grid cell and overlap, and separate bound flags decide
            // which of the two is visible.
            var circleContent = new Grid();
            circle.Child = circleContent;

            var avatar = new Image { Stretch = Stretch.UniformToFill };
            avatar.Bind(Image.SourceProperty, new Binding("Contact.Avatar"));
            avatar.Bind(Visual.IsVisibleProperty, new Binding("Contact.HasAvatar"));
            circleContent.Children.Add(avatar);

            var initials = new TextBlock { FontSize = 13 };
            initials.Classes.Add("contactInitials");
            initials.Bind(TextBlock.TextProperty, new Binding("Contact.Initials"));
            initials.Bind(Visual.IsVisibleProperty, new Binding("Contact.ShowInitials"));
            circleContent.Children.Add(initials);

            var body = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            // Column 1 is star-sized and takes the width the Auto column leaves after the 32-unit
            // circle.
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            var sender = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            sender.Classes.Add("strong");
            sender.Bind(TextBlock.TextProperty, new Binding("Contact.DisplayName"));
            body.Children.Add(sender);

            // Message text wraps instead of trimming, so a long message stays fully readable.
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.Classes.Add("caption");
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            body.Children.Add(text);

            return row;
        });

    /// <summary>
    /// Messages use the same virtualizing panel as conversations.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> MessageItemsPanel =
        new(() => new VirtualizingStackPanel());
}
