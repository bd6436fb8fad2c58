/*
 * Builds the control tree for one message row: a root Panel holding a centred day header and a
 * bubble host whose sender line, bubble, reply quote, body, link card, attachments and meta row
 * are each driven by compiled bindings against the current data context. The local helpers keep
 * the context's parent stack matched to the tree: AddTo and SetChild begin initialisation and push
 * the new control, and Close pops it and ends initialisation, so every opened control must be
 * closed in reverse order. The day header shows on the path returned by XamlIlHelpers.xri() and
 * the bubble host on its negation, so the two take turns. Item panels and item templates for
 * attachments and tapbacks are handed to deferred factories rather than built here.
 */
#pragma warning disable
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;

#nullable disable
namespace Valdetec.Desktop.Views;

public sealed partial class MessagesView : UserControl
{
    private partial class XamlClosure_19
    {
        /// <summary>
        /// Takes a service provider, builds and fully initialises the Panel tree, then returns it
        /// as an object.
        /// </summary>
        public static unsafe object Build_3(IServiceProvider serviceProvider)
        {
            // Every helper below shares this one context, so its parent stack and
            // ProvideTargetProperty are state shared across all bindings in this method.
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Panel();
            object rootObject = context.IntermediateRoot;
            ((ISupportInitialize)rootObject).BeginInit();
            var root = (Panel)rootObject;
            context.PushParent(root);

            // Builds a one-step path that reads the given property through a property-changed
            // accessor, so the target updates when the source raises change notifications.
            CompiledBindingPathBuilder Path(IPropertyInfo property) =>
                new CompiledBindingPathBuilder().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);

            // Same as Path but inverts the value first, which lets the bubble host reuse the day
            // header's visibility property with the opposite meaning.
            CompiledBindingPathBuilder NotPath(IPropertyInfo property) =>
                new CompiledBindingPathBuilder().Not().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);

            // Sets the target property only for the duration of ProvideValue and clears it
            // afterwards, so a later extension never sees a stale target.
            CompiledBinding ProvideBinding(object targetProperty, CompiledBindingExtension extension)
            {
                context.ProvideTargetProperty = targetProperty;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            // Wraps a built path in a compiled binding extension and binds it straight onto the
            // given property.
            void Bind(AvaloniaObject target, AvaloniaProperty property, CompiledBindingPathBuilder path) =>
                target.Bind(property, ProvideBinding(property, new CompiledBindingExtension(path.Build())));

            // The target passed to the extension is a string such as "class:fromMe" rather than a
            // property, and the bound value switches that style class on or off.
            void BindClass(StyledElement target, string className, CompiledBindingPathBuilder path) =>
                StyledElementExtensions.BindClass(target, className,
                    ProvideBinding("class:" + className, new CompiledBindingExtension(path.Build())), null);

            // Resolves a resource by key through a dynamic resource extension, so the property
            // follows the resource if it is replaced while the view is live.
            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = property;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Begins initialisation before the control joins its parent and pushes it as the
            // current parent; the caller must later call Close on it.
            T AddTo<T>(Panel parent, T control) where T : Control
            {
                ((ISupportInitialize)control).BeginInit();
                parent.Children.Add(control);
                context.PushParent(control);
                return control;
            }

            // Decorators such as Border hold one Child, so this assigns rather than adds; a second
            // call on the same parent would replace the first child.
            T SetChild<T>(Decorator parent, T control) where T : Control
            {
                ((ISupportInitialize)control).BeginInit();
                parent.Child = control;
                context.PushParent(control);
                return control;
            }

            // Pops before EndInit, so closing in any order other than the reverse of opening would
            // leave the context's parent stack out of step with the tree.
            void Close(Control control)
            {
                context.PopParent();
                ((ISupportInitialize)control).EndInit();
            }

            Bind(root, Layoutable.MarginProperty, Path(XamlIlHelpers.xrg()));

            // Thickness here is left, top, right, bottom, so the header gets 6 above and 6 below
            // and no side margin; MaxWidth 520 makes long text wrap.
            var dayHeader = AddTo(root, new TextBlock());
            dayHeader.Classes.Add("caption");
            dayHeader.HorizontalAlignment = HorizontalAlignment.Center;
            dayHeader.TextAlignment = TextAlignment.Center;
            dayHeader.TextWrapping = TextWrapping.Wrap;
            dayHeader.MaxWidth = 520;
            dayHeader.Margin = new Thickness(0, 6, 0, 6);
            Bind(dayHeader, Visual.IsVisibleProperty, Path(XamlIlHelpers.xri()));
            // The same tooltip path is used again on the bubble and on the time caption.
            Bind(dayHeader, ToolTip.TipProperty, Path(XamlIlHelpers.xrk()));
            Bind(dayHeader, TextBlock.TextProperty, Path(XamlIlHelpers.xrm()));
            Close(dayHeader);

            // The bubble host and the bubble below bind the same three class paths, so styles can
            // target either element by sender and message kind.
            var bubbleHost = AddTo(root, new StackPanel());
            bubbleHost.Classes.Add("bubbleHost");
            BindClass(bubbleHost, "fromMe", Path(XamlIlHelpers.xro()));
            BindClass(bubbleHost, "imessage", Path(XamlIlHelpers.xrq()));
            BindClass(bubbleHost, "sms", Path(XamlIlHelpers.xrs()));
            Bind(bubbleHost, Visual.IsVisibleProperty, NotPath(XamlIlHelpers.xri()));

            // The sender caption is indented 12 on each side with 1 below, and has its own
            // visibility path.
            var sender = AddTo(bubbleHost, new TextBlock());
            sender.Classes.Add("caption");
            sender.Margin = new Thickness(12, 0, 12, 1);
            Bind(sender, TextBlock.TextProperty, Path(XamlIlHelpers.xru()));
            Bind(sender, Visual.IsVisibleProperty, Path(XamlIlHelpers.xrw()));
            Close(sender);

            // Border colour comes from the AccentBrush resource while corner radius and border
            // thickness come from the data context.
            var bubble = AddTo(bubbleHost, new Border());
            bubble.Classes.Add("bubble");
            BindClass(bubble, "fromMe", Path(XamlIlHelpers.xro()));
            BindClass(bubble, "imessage", Path(XamlIlHelpers.xrq()));
            BindClass(bubble, "sms", Path(XamlIlHelpers.xrs()));
            Bind(bubble, Border.CornerRadiusProperty, Path(XamlIlHelpers.xry()));
            BindResource(bubble, Border.BorderBrushProperty, "AccentBrush");
            Bind(bubble, Border.BorderThicknessProperty, Path(XamlIlHelpers.xsa()));
            Bind(bubble, ToolTip.TipProperty, Path(XamlIlHelpers.xrk()));

            // SetChild is used because the bubble is a Border; this StackPanel then holds every
            // content section with 6 spacing.
            var bubbleContent = SetChild(bubble, new StackPanel());
            bubbleContent.Spacing = 6;

            // The reply quote is a bordered section shown only when its path is true, holding the
            // quoted sender and up to two lines of quoted text.
            var replyQuote = AddTo(bubbleContent, new Border());
            replyQuote.Classes.Add("replyQuote");
            Bind(replyQuote, Visual.IsVisibleProperty, Path(XamlIlHelpers.xsc()));

            var replyContent = SetChild(replyQuote, new StackPanel());
            replyContent.Spacing = 1;

            var replySender = AddTo(replyContent, new TextBlock());
            replySender.Classes.Add("bubbleSecondary");
            replySender.FontSize = 11;
            replySender.FontWeight = FontWeight.SemiBold;
            Bind(replySender, TextBlock.TextProperty, Path(XamlIlHelpers.xse()));
            Close(replySender);

            var replyText = AddTo(replyContent, new TextBlock());
            replyText.Classes.Add("bubbleSecondary");
            replyText.FontSize = 12;
            replyText.TextWrapping = TextWrapping.Wrap;
            // With MaxLines 2 and character ellipsis, quoted text longer than two wrapped lines is
            // cut with an ellipsis.
            replyText.MaxLines = 2;
            replyText.TextTrimming = TextTrimming.CharacterEllipsis;
            Bind(replyText, TextBlock.TextProperty, Path(XamlIlHelpers.xsg()));
            Close(replyText);

            // Closed inner first, then its Border, matching the reverse of the order they were
            // opened.
            Close(replyContent);
            Close(replyQuote);

            // A SelectableTextBlock lets the user select and copy the message body.
            var bodyText = AddTo(bubbleContent, new SelectableTextBlock());
            bodyText.Classes.Add("bubbleText");
            Bind(bodyText, TextBlock.TextProperty, Path(XamlIlHelpers.xsi()));
            bodyText.TextWrapping = TextWrapping.Wrap;
            Bind(bodyText, Visual.IsVisibleProperty, Path(XamlIlHelpers.xsk()));
            Close(bodyText);

            // A fixed italic note whose text never changes; only its visibility is bound.
            var undecodable = AddTo(bubbleContent, new TextBlock());
            undecodable.Classes.Add("bubbleSecondary");
            undecodable.FontStyle = FontStyle.Italic;
            undecodable.TextWrapping = TextWrapping.Wrap;
            Bind(undecodable, Visual.IsVisibleProperty, Path(XamlIlHelpers.xsm()));
            undecodable.Text = "This message's text could not be decoded from the backup.";
            Close(undecodable);

            var secondaryNote = AddTo(bubbleContent, new TextBlock());
            secondaryNote.Classes.Add("bubbleSecondary");
            secondaryNote.FontStyle = FontStyle.Italic;
            Bind(secondaryNote, Visual.IsVisibleProperty, Path(XamlIlHelpers.xso()));
            Bind(secondaryNote, TextBlock.TextProperty, Path(XamlIlHelpers.xsq()));
            Close(secondaryNote);

            // The link card groups an optional image, a site caption, a title and an optional
            // summary, all hidden together by one visibility path.
            var appCard = AddTo(bubbleContent, new Border());
            appCard.Classes.Add("appCard");
            Bind(appCard, Visual.IsVisibleProperty, Path(XamlIlHelpers.xss()));

            var cardContent = SetChild(appCard, new StackPanel());
            cardContent.Spacing = 4;

            // The frame fixes the image area at 260 by 140 and clips to bounds, so UniformToFill
            // below can crop the image to the rounded 8 corners.
            var imageFrame = AddTo(cardContent, new Border());
            imageFrame.Width = 260;
            imageFrame.Height = 140;
            imageFrame.CornerRadius = new CornerRadius(8, 8, 8, 8);
            imageFrame.ClipToBounds = true;
            imageFrame.HorizontalAlignment = HorizontalAlignment.Left;
            BindResource(imageFrame, Border.BackgroundProperty, "SurfaceAlt");
            Bind(imageFrame, Visual.IsVisibleProperty, Path(XamlIlHelpers.xsu()));

            var cardImage = SetChild(imageFrame, new Image());
            // A two-step path: the first property is read, then the second is read from its
            // result, each through change-notifying accessors.
            var imageBinding = new CompiledBindingExtension(Path(XamlIlHelpers.xsw())
                .Property(XamlIlHelpers.xsy(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // When the binding cannot yield a value, the image Source falls back to null and the
            // frame shows only its SurfaceAlt background.
            imageBinding.FallbackValue = null;
            cardImage.Bind(Image.SourceProperty, ProvideBinding(Image.SourceProperty, imageBinding));
            cardImage.Stretch = Stretch.UniformToFill;
            Close(cardImage);
            Close(imageFrame);

            var cardSite = AddTo(cardContent, new TextBlock());
            cardSite.Classes.Add("bubbleSecondary");
            cardSite.FontSize = 11;
            Bind(cardSite, TextBlock.TextProperty, Path(XamlIlHelpers.xta()));
            Bind(cardSite, Visual.IsVisibleProperty, Path(XamlIlHelpers.xtc()));
            Close(cardSite);

            var cardTitle = AddTo(cardContent, new SelectableTextBlock());
            cardTitle.Classes.Add("bubbleText");
            cardTitle.FontWeight = FontWeight.SemiBold;
            cardTitle.TextWrapping = TextWrapping.Wrap;
            // Title and summary wrap at 440 wide regardless of how wide the bubble could grow.
            cardTitle.MaxWidth = 440;
            Bind(cardTitle, TextBlock.TextProperty, Path(XamlIlHelpers.xte()));
            Close(cardTitle);

            var cardSummary = AddTo(cardContent, new SelectableTextBlock());
            cardSummary.Classes.Add("bubbleText");
            cardSummary.FontSize = 12;
            cardSummary.TextWrapping = TextWrapping.Wrap;
            cardSummary.MaxWidth = 440;
            Bind(cardSummary, TextBlock.TextProperty, Path(XamlIlHelpers.xtg()));
            Bind(cardSummary, Visual.IsVisibleProperty, Path(XamlIlHelpers.xti()));
            Close(cardSummary);

            Close(cardContent);
            Close(appCard);

            // Attachments come from an items source and are laid out by a panel built on demand
            // through the Build_4 factory.
            var attachments = AddTo(bubbleContent, new ItemsControl());
            Bind(attachments, ItemsControl.ItemsSourceProperty, Path(XamlIlHelpers.xtk()));
            Bind(attachments, Visual.IsVisibleProperty, Path(XamlIlHelpers.xtm()));
            attachments.ItemsPanel = new ItemsPanelTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)&Build_4, context)
            };
            // Each item is matched by the AttachmentChipViewModel data type and rendered by
            // content from the Build_5 factory.
            var attachmentTemplate = new DataTemplate();
            // The template is pushed while the factory captures the context, then popped; it is
            // not a Control, so it gets no BeginInit or EndInit and no Close.
            context.PushParent(attachmentTemplate);
            attachmentTemplate.DataType = typeof(Valdetec.Desktop.ViewModels.AttachmentChipViewModel);
            attachmentTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)&Build_5, context);
            context.PopParent();
            attachments.ItemTemplate = attachmentTemplate;
            Close(attachments);

            Close(bubbleContent);
            Close(bubble);

            // The meta row sits under the bubble inside the bubble host, holding tapbacks,
            // captions, the warning and the link button in that order.
            var meta = AddTo(bubbleHost, new StackPanel());
            meta.Classes.Add("bubbleMeta");

            // Built the same way as the attachments list, with Build_6 for the panel and Build_7
            // for each TapbackChipViewModel item.
            var tapbacks = AddTo(meta, new ItemsControl());
            Bind(tapbacks, ItemsControl.ItemsSourceProperty, Path(XamlIlHelpers.xuw()));
            Bind(tapbacks, Visual.IsVisibleProperty, Path(XamlIlHelpers.xuy()));
            tapbacks.ItemsPanel = new ItemsPanelTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)&Build_6, context)
            };
            var tapbackTemplate = new DataTemplate();
            context.PushParent(tapbackTemplate);
            tapbackTemplate.DataType = typeof(Valdetec.Desktop.ViewModels.TapbackChipViewModel);
            tapbackTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)&Build_7, context);
            context.PopParent();
            tapbacks.ItemTemplate = tapbackTemplate;
            Close(tapbacks);

            var metaFirst = AddTo(meta, new TextBlock());
            metaFirst.Classes.Add("caption");
            metaFirst.VerticalAlignment = VerticalAlignment.Center;
            Bind(metaFirst, TextBlock.TextProperty, Path(XamlIlHelpers.xve()));
            Bind(metaFirst, Visual.IsVisibleProperty, Path(XamlIlHelpers.xvg()));
            Close(metaFirst);

            // The word Edited is fixed text; its tooltip and visibility both come from the data
            // context.
            var edited = AddTo(meta, new TextBlock());
            edited.Classes.Add("caption");
            edited.VerticalAlignment = VerticalAlignment.Center;
            edited.Text = "Edited";
            Bind(edited, ToolTip.TipProperty, Path(XamlIlHelpers.xvi()));
            Bind(edited, Visual.IsVisibleProperty, Path(XamlIlHelpers.xvk()));
            Close(edited);

            var time = AddTo(meta, new TextBlock());
            time.Classes.Add("caption");
            // Two classes are stacked so styles for caption and for numeric both apply to the
            // time.
            time.Classes.Add("numeric");
            time.VerticalAlignment = VerticalAlignment.Center;
            Bind(time, TextBlock.TextProperty, Path(XamlIlHelpers.xvm()));
            Bind(time, ToolTip.TipProperty, Path(XamlIlHelpers.xrk()));
            Bind(time, Visual.IsVisibleProperty, Path(XamlIlHelpers.xvo()));
            Close(time);

            var warning = AddTo(meta, new TextBlock());
            warning.Classes.Add("caption");
            warning.VerticalAlignment = VerticalAlignment.Center;
            // Foreground follows the DangerOnSoft resource, while text and visibility are bound.
            BindResource(warning, TextBlock.ForegroundProperty, "DangerOnSoft");
            Bind(warning, TextBlock.TextProperty, Path(XamlIlHelpers.xvq()));
            Bind(warning, Visual.IsVisibleProperty, Path(XamlIlHelpers.xvs()));
            Close(warning);

            // The button runs the bound command and appears only when its visibility path is true;
            // its label and tooltip are fixed strings.
            var showInConversation = AddTo(meta, new Button());
            showInConversation.Classes.Add("link");
            showInConversation.VerticalAlignment = VerticalAlignment.Center;
            showInConversation.Content = "Show in conversation";
            Bind(showInConversation, Button.CommandProperty, Path(XamlIlHelpers.xvv()));
            Bind(showInConversation, Visual.IsVisibleProperty, Path(XamlIlHelpers.xvx()));
            ToolTip.SetTip(showInConversation, "Open the conversation at the place this message was deleted from");
            Close(showInConversation);

            // Closes the meta row and then the bubble host, leaving only the root on the parent
            // stack.
            Close(meta);
            Close(bubbleHost);

            // Pops the root pushed at the start, so every push in this method has a matching pop
            // before returning.
            context.PopParent();
            ((ISupportInitialize)rootObject).EndInit();
            return rootObject;
        }
    }
}
