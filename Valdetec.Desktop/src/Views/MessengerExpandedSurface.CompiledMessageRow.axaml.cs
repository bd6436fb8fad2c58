/*
 * Builds, entirely in code, the visual tree for one messenger row: a day-separator capsule, a
 * centred system-notice line and a message grid with an avatar column, a sender header, a bubble
 * and a reactions strip. Every control is created and configured in Build_10, then wired with one
 * of two binding helpers. BindRow reads from the row's own inherited DataContext, the item it
 * displays. BindSurface walks up to the enclosing UserControl and reads from that control's
 * DataContext, so those few values are shared by every row. Attachments and reactions get their
 * panel and item templates from Build_11, Build_12 and Build_13.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views
{
    public sealed partial class MessengerExpandedSurface : UserControl
    {
        private partial class XamlClosure_20
        {
            /// <summary>
            /// Returns the root StackPanel of a fresh row. The caller gets a new, independent tree
            /// on each call, and no state is kept between calls. The serviceProvider argument is
            /// unused here except that it is captured for the nested item and panel templates.
            /// </summary>
            public static object Build_10(IServiceProvider serviceProvider)
            {
                // Each row gets its own name scope, so names such as Bubble and MessageText can
                // repeat across many rows without clashing.
                var nameScope = new NameScope();

                var row = new StackPanel();
                // The scope is attached to the root before anything is registered, so lookups by
                // name from inside this row resolve against it.
                NameScope.SetNameScope(row, nameScope);
                // A plain Binding with no source resolves against the inherited DataContext. Every
                // BindRow path below therefore names a member of the row item, not of the surface.
                BindRow(row, Layoutable.MarginProperty, "RowMargin");
                row.Spacing = 2;

                // Day separator
                var dayHeader = new Border
                {
                    Name = "DayHeader",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 8),
                    Padding = new Thickness(12, 3, 12, 3),
                    CornerRadius = new CornerRadius(10),
                };
                row.Children.Add(dayHeader);
                // Setting Name alone does not put a control in a scope, so each named control is
                // also registered explicitly.
                nameScope.Register("DayHeader", dayHeader);
                BindRow(dayHeader, Border.BackgroundProperty, "MessengerHeaderCapsuleBrush");
                // The capsule's brush comes from the row item, but its visibility lets the item
                // show a day header only on the rows that start a new day.
                BindRow(dayHeader, Visual.IsVisibleProperty, "ShowDayHeader");

                var dayLabel = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                };
                dayHeader.Child = dayLabel;
                // The label colour is taken from the surface's DataContext through the UserControl
                // ancestor. It resolves only after the row is attached beneath a UserControl.
                BindSurface(dayLabel, TextBlock.ForegroundProperty, "MessengerHeaderCapsuleForeground");
                BindRow(dayLabel, TextBlock.TextProperty, "DayLabelSafe");

                // System notice line
                var noticeLine = new TextBlock
                {
                    Name = "NoticeLine",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 520,
                    Margin = new Thickness(24, 4, 24, 4),
                    FontSize = 12,
                };
                row.Children.Add(noticeLine);
                nameScope.Register("NoticeLine", noticeLine);
                BindRow(noticeLine, TextBlock.ForegroundProperty, "MessageForeground");
                BindRow(noticeLine, TextBlock.TextProperty, "NoticeText");
                BindRow(noticeLine, ToolTip.TipProperty, "NoticeTooltip");
                // The "!" prefix negates the bound value. Because the message grid binds the plain
                // IsMessage, exactly one of the notice line and the message grid is visible for a
                // given row.
                BindRow(noticeLine, Visual.IsVisibleProperty, "!IsMessage");

                // Message row
                var messageGrid = new Grid();
                row.Children.Add(messageGrid);
                BindRow(messageGrid, Layoutable.HorizontalAlignmentProperty, "HorizontalAlign");
                // The column spec "Auto,*" sizes the first column to the avatar slot. With the
                // slot visible at 36 wide and the grid at its 620 cap, the content column receives
                // 620 − 36 = 584. With the slot hidden, the content column receives all 620.
                messageGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
                messageGrid.MaxWidth = 620;
                // This hides the whole message layout for notice rows, mirroring the negated
                // binding on the notice line.
                BindRow(messageGrid, Visual.IsVisibleProperty, "IsMessage");
                BindRow(messageGrid, AutomationProperties.NameProperty, "AutomationName");

                // Avatar column
                var avatarSlot = new Panel { Width = 36 };
                // The slot keeps its fixed 36 width while the avatar inside can be hidden, so rows
                // can keep the column aligned without drawing a circle. When the slot itself is
                // hidden, the Auto column collapses to 0.
                messageGrid.Children.Add(avatarSlot);
                BindRow(avatarSlot, Visual.IsVisibleProperty, "ShowAvatarColumn");

                // A corner radius of 14 on a 28×28 border, half of each side, makes a circle.
                // Bottom alignment places it beside the last line of the bubble.
                var avatar = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                avatarSlot.Children.Add(avatar);
                BindRow(avatar, Border.BackgroundProperty, "MessengerHeaderCapsuleBrush");
                BindRow(avatar, Visual.IsVisibleProperty, "ShowCompanionAvatar");

                var avatarInitial = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                };
                avatar.Child = avatarInitial;
                BindRow(avatarInitial, TextBlock.ForegroundProperty, "CompanionForeground");
                BindRow(avatarInitial, TextBlock.TextProperty, "CompanionAvatarInitial");

                // Content column
                var contentColumn = new StackPanel();
                messageGrid.Children.Add(contentColumn);
                // The column is set after insertion, and the attached property still applies.
                // Without it the content would stack on top of the avatar in column 0.
                Grid.SetColumn(contentColumn, 1);
                contentColumn.Spacing = 3;

                var senderHeader = new Grid
                {
                    Name = "SenderHeader",
                    Margin = new Thickness(12, 0, 12, 1),
                    MaxWidth = 560,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                contentColumn.Children.Add(senderHeader);
                nameScope.Register("SenderHeader", senderHeader);
                // The 12-unit left and right margins on this header inset the sender name from the
                // bubble's edge.
                BindRow(senderHeader, Visual.IsVisibleProperty, "ShowSenderLabel");

                var senderIdentity = new TextBlock
                {
                    Name = "SenderIdentityTextBlock",
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                };
                senderHeader.Children.Add(senderIdentity);
                nameScope.Register("SenderIdentityTextBlock", senderIdentity);
                BindRow(senderIdentity, TextBlock.ForegroundProperty, "CompanionForeground");
                BindRow(senderIdentity, TextBlock.TextProperty, "SenderIdentityDisplay");
                // Trimming with an ellipsis keeps a long sender name within the header's 560
                // maximum width instead of widening the row.
                senderIdentity.TextTrimming = TextTrimming.CharacterEllipsis;
                BindRow(senderIdentity, ToolTip.TipProperty, "SenderOpensMessengerContactHint");

                // Bubble
                var bubble = new Border { Name = "Bubble" };
                contentColumn.Children.Add(bubble);
                nameScope.Register("Bubble", bubble);
                BindRow(bubble, Layoutable.HorizontalAlignmentProperty, "HorizontalAlign");
                bubble.MaxWidth = 560;
                BindRow(bubble, Border.BackgroundProperty, "BubbleBackground");
                // The border brush and padding come from the surface's DataContext, while the
                // fill, thickness and corner radius come from the row item.
                BindSurface(bubble, Border.BorderBrushProperty, "BubbleBorderBrush");
                BindRow(bubble, Border.BorderThicknessProperty, "BubbleBorderThickness");
                BindRow(bubble, Border.CornerRadiusProperty, "BubbleCornerRadius");
                BindSurface(bubble, Decorator.PaddingProperty, "BubblePadding");

                var bubbleContent = new StackPanel { Spacing = 5 };
                bubble.Child = bubbleContent;

                // Reply quote
                var replyQuote = new Border
                {
                    Name = "ReplyQuote",
                    CornerRadius = new CornerRadius(6),
                };
                bubbleContent.Children.Add(replyQuote);
                nameScope.Register("ReplyQuote", replyQuote);
                BindRow(replyQuote, Border.BackgroundProperty, "ReplyQuoteBackground");
                // Clipping is needed so the square-cornered 3-wide accent strip is cut to the
                // quote's 6-radius rounded corners.
                replyQuote.ClipToBounds = true;
                BindRow(replyQuote, Visual.IsVisibleProperty, "ReplyQuoteVisible");

                // The first column is a fixed 3-unit accent bar, and the second takes the rest of
                // the quote's width for author and preview.
                var replyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
                replyQuote.Child = replyGrid;

                var replyAccent = new Border();
                replyGrid.Children.Add(replyAccent);
                BindRow(replyAccent, Border.BackgroundProperty, "ReplyQuoteAccentBrush");

                var replyTexts = new StackPanel();
                replyGrid.Children.Add(replyTexts);
                Grid.SetColumn(replyTexts, 1);
                replyTexts.Margin = new Thickness(8, 4, 8, 4);
                replyTexts.Spacing = 1;

                var replyAuthor = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                };
                replyTexts.Children.Add(replyAuthor);
                BindRow(replyAuthor, TextBlock.ForegroundProperty, "ReplyQuoteAccentBrush");
                BindRow(replyAuthor, TextBlock.TextProperty, "ReplyQuoteAuthorDisplay");
                replyAuthor.TextTrimming = TextTrimming.CharacterEllipsis;
                BindRow(replyAuthor, Visual.IsVisibleProperty, "ReplyQuoteAuthorVisible");

                var replyPreview = new TextBlock { FontSize = 12 };
                replyTexts.Children.Add(replyPreview);
                BindRow(replyPreview, TextBlock.ForegroundProperty, "TimestampBrush");
                BindRow(replyPreview, TextBlock.TextProperty, "ReplyQuotePreview");
                replyPreview.TextWrapping = TextWrapping.Wrap;
                // Wrapping combined with MaxLines 2 and an ellipsis limits a long quoted message
                // to two lines.
                replyPreview.MaxLines = 2;
                replyPreview.TextTrimming = TextTrimming.CharacterEllipsis;

                // Forwarded indicator
                var forwardedLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                };
                bubbleContent.Children.Add(forwardedLine);
                BindRow(forwardedLine, Visual.IsVisibleProperty, "IsForwarded");

                var forwardedIcon = new SymbolIcon();
                forwardedLine.Children.Add(forwardedIcon);
                forwardedIcon.Symbol = Symbol.ArrowForward;
                forwardedIcon.IconVariant = IconVariant.Regular;
                forwardedIcon.FontSize = 13;
                BindRow(forwardedIcon, TemplatedControl.ForegroundProperty, "MessageForeground");
                // The icon has its own visibility binding, so the forwarded label can appear with
                // or without the arrow.
                BindRow(forwardedIcon, Visual.IsVisibleProperty, "ShowForwardedIcon");

                var forwardedLabel = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                };
                forwardedLine.Children.Add(forwardedLabel);
                BindRow(forwardedLabel, TextBlock.ForegroundProperty, "MessageForeground");
                BindRow(forwardedLabel, TextBlock.TextProperty, "ForwardedLabel");

                // Attachments
                var attachments = new ItemsControl();
                bubbleContent.Children.Add(attachments);
                BindRow(attachments, ItemsControl.ItemsSourceProperty, "Attachments");
                BindRow(attachments, Visual.IsVisibleProperty, "HasAttachments");
                // Both lambda parameters are ignored. Each attachment item gets a fresh tree from
                // Build_11, and the cast to Control throws if that method returns anything else.
                attachments.ItemTemplate = new FuncDataTemplate<MessengerAttachmentViewModel>(
                    (_, _) => (Control)Build_11(serviceProvider));

                // Message text
                var messageText = new SelectableTextBlock
                {
                    Name = "MessageText",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                };
                bubbleContent.Children.Add(messageText);
                nameScope.Register("MessageText", messageText);
                BindRow(messageText, TextBlock.ForegroundProperty, "MessageForeground");
                BindRow(messageText, TextBlock.TextProperty, "MessageText");
                // Body visibility is separate from IsMessage, so a message row can show only
                // attachments or a quote with no text body.
                BindRow(messageText, Visual.IsVisibleProperty, "ShowMessageBody");

                // Metadata line
                var metadataLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 6,
                    Margin = new Thickness(12, 0, 0, 0),
                };
                bubbleContent.Children.Add(metadataLine);

                var deliveryStatus = new TextBlock { FontSize = 11 };
                metadataLine.Children.Add(deliveryStatus);
                BindRow(deliveryStatus, TextBlock.ForegroundProperty, "TimestampBrush");
                BindRow(deliveryStatus, TextBlock.TextProperty, "DeliveryStatusDisplay");
                BindRow(deliveryStatus, Visual.IsVisibleProperty, "HasDeliveryStatus");

                var starredMark = new SymbolIcon { Name = "StarredMark" };
                metadataLine.Children.Add(starredMark);
                nameScope.Register("StarredMark", starredMark);
                starredMark.Symbol = Symbol.Star;
                starredMark.IconVariant = IconVariant.Filled;
                starredMark.FontSize = 11;
                starredMark.VerticalAlignment = VerticalAlignment.Center;
                BindRow(starredMark, TemplatedControl.ForegroundProperty, "TimestampBrush");
                // The icon has no text, so the fixed "Starred" string serves both as the tooltip
                // and as the accessible name read by assistive tools.
                ToolTip.SetTip(starredMark, "Starred");
                AutomationProperties.SetName(starredMark, "Starred");
                BindRow(starredMark, Visual.IsVisibleProperty, "IsStarred");

                var editedMark = new TextBlock { FontSize = 11 };
                metadataLine.Children.Add(editedMark);
                BindRow(editedMark, TextBlock.ForegroundProperty, "TimestampBrush");
                // The literal text never changes. Only its visibility and tooltip follow the row
                // item, through HasMessageMetadata and MessageMetadataTooltip.
                editedMark.Text = "edited";
                BindRow(editedMark, ToolTip.TipProperty, "MessageMetadataTooltip");
                BindRow(editedMark, Visual.IsVisibleProperty, "HasMessageMetadata");

                var eventTime = new TextBlock
                {
                    Name = "EventTime",
                    FontSize = 11,
                };
                metadataLine.Children.Add(eventTime);
                nameScope.Register("EventTime", eventTime);
                BindRow(eventTime, TextBlock.ForegroundProperty, "TimestampBrush");
                BindRow(eventTime, TextBlock.TextProperty, "TimestampDisplay");
                BindRow(eventTime, ToolTip.TipProperty, "TimestampTooltip");
                // The time, the star and the edited mark sit right-aligned in one horizontal line
                // with 6 spacing. Any part hidden by its own binding takes no space.
                BindRow(eventTime, Visual.IsVisibleProperty, "HasTimestampTick");

                // Reactions
                var reactions = new ItemsControl();
                contentColumn.Children.Add(reactions);
                BindRow(reactions, ItemsControl.ItemsSourceProperty, "ReactionAggregates");
                BindRow(reactions, Layoutable.HorizontalAlignmentProperty, "HorizontalAlign");
                // The −2 top margin pulls the reactions up against the content column's 3 spacing,
                // leaving a net 1-unit gap below the bubble.
                reactions.Margin = new Thickness(10, -2, 10, 0);
                BindRow(reactions, Visual.IsVisibleProperty, "HasReactionAggregates");
                // The items panel for the reactions comes from Build_12, and each reaction item is
                // built by Build_13. Both are cast in the same way as the attachment template.
                reactions.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_12(serviceProvider));
                reactions.ItemTemplate = new FuncDataTemplate<MessengerReactionViewModel>(
                    (_, _) => (Control)Build_13(serviceProvider));

                // The root carries the row margin and the name scope. Its DataContext is supplied
                // by whoever hosts the row.
                return row;
            }

            /// <summary>
            /// This helper binds to a path on the target's inherited DataContext, which for a row
            /// is the displayed item.
            /// </summary>
            private static void BindRow(AvaloniaObject target, AvaloniaProperty property, string path)
            {
                target.Bind(property, new Binding(path));
            }

            /// <summary>
            /// This helper prefixes the path with "DataContext." and finds the nearest UserControl
            /// ancestor. For example, "BubblePadding" becomes that ancestor's
            /// DataContext.BubblePadding. Until such an ancestor exists, the binding has no value.
            /// </summary>
            private static void BindSurface(AvaloniaObject target, AvaloniaProperty property, string path)
            {
                target.Bind(property, new Binding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl),
                    },
                });
            }
        }
    }
}
