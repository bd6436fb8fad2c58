/*
 * Builds the visual tree for one attachment entry of the expanded messenger surface in code. Plain
 * bindings read the attachment's own data context: commands, file name, text and visibility flags.
 * MessageBinding instead climbs to the nearest ItemsControl and reads brushes from that list's
 * data context, so colours follow the message rather than each attachment. Key controls are
 * registered in the supplied name scope under the same string as their Name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerExpandedSurface : UserControl
{
    /// <summary>
    /// Icon shown in the placeholder when the attachment has no preview image to draw.
    /// </summary>
    private const Symbol AttachmentPlaceholderSymbol = Symbol.Image;

    /// <summary>
    /// Binds to a property of the message view model that owns the enclosing items list.
    /// </summary>
    private static Binding MessageBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };

    /// <summary>
    /// Attachment item: a preview button (image or placeholder), the file name with a save
    /// button, an optional description and a status line.
    /// </summary>
    private static Control BuildAttachmentItem(object? item, INameScope nameScope)
    {
        // MaxWidth of 300 matches the preview width, so the rows below wrap or trim at the same
        // edge as the preview.
        var root = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 8),
            MaxWidth = 300,
        };

        // The background colour has zero alpha, so the frame's brush shows through while the area
        // stays clickable. Zero padding and MinHeight keep the frame flush with the button's fixed
        // 300x220 size.
        var expandButton = new Button
        {
            Name = "ExpandAttachment",
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            Height = 220,
            Width = 300,
        };
        // The registered name matches the Name property, so a lookup through the scope finds this
        // button.
        nameScope.Register("ExpandAttachment", expandButton);
        expandButton.Bind(Button.CommandProperty, new Binding("OpenViewerCommand"));
        // When HasPreview is false, the whole preview area is hidden, but the file row,
        // description and status still show.
        expandButton.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));
        expandButton.Bind(AutomationProperties.NameProperty, new Binding("ExpandAccessibleName"));
        ToolTip.SetTip(expandButton, "Click to expand. In the viewer, hold Ctrl and scroll to zoom.");
        root.Children.Add(expandButton);

        // ClipToBounds together with CornerRadius keeps the image inside the rounded corners.
        var previewFrame = new Border
        {
            Name = "MediaPreviewFrame",
            Width = 300,
            Height = 220,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
        };
        nameScope.Register("MediaPreviewFrame", previewFrame);
        // The frame colour comes from the owning message, not from the attachment.
        previewFrame.Bind(Border.BackgroundProperty, MessageBinding("MediaFrameBrush"));
        expandButton.Content = previewFrame;

        // The Panel overlays the placeholder and the image in one cell, and the two visibility
        // bindings decide which one shows. If both flags are true, the image draws on top because
        // it is added later.
        var previewPanel = new Panel();
        previewFrame.Child = previewPanel;

        var placeholder = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
            Margin = new Thickness(16),
        };
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("ShowPlaceholder"));
        previewPanel.Children.Add(placeholder);

        var placeholderIcon = new SymbolIcon
        {
            Symbol = AttachmentPlaceholderSymbol,
            IconVariant = IconVariant.Regular,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        placeholderIcon.Bind(TemplatedControl.ForegroundProperty, MessageBinding("MutedTextBrush"));
        placeholder.Children.Add(placeholderIcon);

        var placeholderText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 260,
            FontSize = 12,
        };
        placeholderText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        placeholderText.Bind(TextBlock.ForegroundProperty, MessageBinding("TextBrush"));
        placeholder.Children.Add(placeholderText);

        // Uniform keeps the aspect ratio inside the frame, and the frame brush fills any space the
        // image leaves empty.
        var previewImage = new Image
        {
            Stretch = Stretch.Uniform,
        };
        previewImage.Bind(Image.SourceProperty, new Binding("PreviewImage"));
        previewImage.Bind(Visual.IsVisibleProperty, new Binding("HasPreviewImage"));
        previewPanel.Children.Add(previewImage);

        // With "*,Auto", the save button takes its natural width and the file name gets the rest,
        // trimming with an ellipsis when it is too long.
        var fileRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        root.Children.Add(fileRow);

        var fileNameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        // The tooltip repeats the full name, which the ellipsis may cut short.
        fileNameText.Bind(ToolTip.TipProperty, new Binding("FileName"));
        fileNameText.Bind(TextBlock.ForegroundProperty, MessageBinding("TextBrush"));
        fileRow.Children.Add(fileNameText);

        var saveButton = new Button
        {
            Name = "SaveAttachment",
            Content = "Save file",
        };
        nameScope.Register("SaveAttachment", saveButton);
        Grid.SetColumn(saveButton, 1);
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        // The save button is shown only while CanSave is true.
        saveButton.Bind(Visual.IsVisibleProperty, new Binding("CanSave"));
        fileRow.Children.Add(saveButton);

        var descriptionText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        descriptionText.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        descriptionText.Bind(TextBlock.ForegroundProperty, MessageBinding("TextBrush"));
        root.Children.Add(descriptionText);

        // The status line uses a smaller font and the message's muted brush to set it apart from
        // the description.
        var statusText = new TextBlock
        {
            Name = "AttachmentStatusTextBlock",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
        };
        nameScope.Register("AttachmentStatusTextBlock", statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Bind(Visual.IsVisibleProperty, new Binding("HasStatusText"));
        statusText.Bind(TextBlock.ForegroundProperty, MessageBinding("MutedTextBrush"));
        root.Children.Add(statusText);

        // The bindings resolve only once the tree sits under an ItemsControl with an inherited
        // data context.
        return root;
    }
}
