/*
 * Builds an event card's visual tree in code and returns it as a plain object. The root Panel
 * holds a selection ring Border layered over a Button, and the Button's content is a vertical
 * stack: a title row with an icon, a time line and two detail lines. Each element is begun, added
 * to its parent and pushed onto the shared context's parent stack, then configured, popped and
 * ended. Most values come from one-step property paths on the card's data context, styling values
 * come from dynamic resource keys, and the click command is read from the enclosing UserControl's
 * CalendarPageViewModel.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
    private partial class XamlClosure_9
    {
        public static object Build_25(IServiceProvider serviceProvider)
        {
            // All three local helpers capture this single context, so its target property and
            // parent stack are state that every step below reads and changes.
            var context = CreateContext(serviceProvider);

            // Reads one property through the INotifyPropertyChanged accessor, so the bound value
            // refreshes when the data item raises a change notification for that property.
            CompiledBindingExtension PropertyPath(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // The target property is set before ProvideValue so the extension knows which property
            // it is serving. It is then cleared so a later ProvideValue call cannot see a stale
            // property.
            void BindPath(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
            {
                context.ProvideTargetProperty = property;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Uses the same set-provide-clear sequence as BindPath, but the value is looked up by
            // resource key and follows changes to that resource.
            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = property;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // A Panel lets its children share the same area, so the ring and the card overlap
            // instead of stacking.
            var root = new Panel();
            context.IntermediateRoot = root;
            root.BeginInit();
            context.PushParent(root);

            // The ring leaves an 8-unit bottom margin and rounds only its right-hand corners.
            var selectionRing = new Border();
            selectionRing.BeginInit();
            root.Children.Add(selectionRing);
            context.PushParent(selectionRing);
            selectionRing.Classes.Add("selectionRing");
            selectionRing.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
            selectionRing.CornerRadius = new CornerRadius(0.0, 6.0, 6.0, 0.0);
            BindPath(selectionRing, Visual.IsVisibleProperty, PropertyPath(XamlIlHelpers.voz()));
            // ZIndex 1 draws the ring above the card, whose ZIndex is left at the default, within
            // the shared Panel area.
            selectionRing.ZIndex = 1;
            context.PopParent();
            selectionRing.EndInit();

            var card = new Button();
            card.BeginInit();
            root.Children.Add(card);
            context.PushParent(card);
            card.Classes.Add("eventCard");

            // A class binding passes the string "class:cancelled" as the target property.
            // BindClass then adds or removes the "cancelled" class on the card according to the
            // bound value.
            var cancelledExtension = PropertyPath(XamlIlHelpers.vns());
            context.ProvideTargetProperty = "class:cancelled";
            var cancelled = cancelledExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            card.BindClass("cancelled", cancelled, null);

            BindPath(card, TemplatedControl.BackgroundProperty, PropertyPath(XamlIlHelpers.vnw()));
            BindPath(card, TemplatedControl.BorderBrushProperty, PropertyPath(XamlIlHelpers.vny()));
            BindPath(card, AutomationProperties.NameProperty, PropertyPath(XamlIlHelpers.vun()));

            // Walks up to the nearest UserControl ancestor (index 0), reads its DataContext, casts
            // it to CalendarPageViewModel and reads a property from it. The command therefore
            // comes from the page's view model, not from the card's own item.
            var command = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<CalendarPageViewModel>()
                .Property(XamlIlHelpers.voi(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            BindPath(card, Button.CommandProperty, command);
            // A binding with no path resolves to the data context itself, so the command receives
            // the card's item as its parameter.
            BindPath(card, Button.CommandParameterProperty, new CompiledBindingExtension());

            var row = new StackPanel();
            row.BeginInit();
            card.Content = row;
            context.PushParent(row);
            row.Spacing = 3.0;

            var top = new Grid();
            top.BeginInit();
            row.Children.Add(top);
            context.PushParent(top);
            // The star column gives the title all the width the icon does not need, and the auto
            // column sizes to the icon.
            top.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            top.ColumnSpacing = 6.0;

            var title = new TextBlock();
            title.BeginInit();
            top.Children.Add(title);
            context.PushParent(title);
            BindPath(title, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.voq()));
            title.TextWrapping = TextWrapping.Wrap;
            title.FontWeight = FontWeight.SemiBold;
            context.PopParent();
            title.EndInit();

            // Top alignment keeps the icon level with the first line of the title when the title
            // wraps.
            var icon = new SymbolIcon();
            icon.BeginInit();
            top.Children.Add(icon);
            context.PushParent(icon);
            Grid.SetColumn(icon, 1);
            BindPath(icon, SymbolIcon.SymbolProperty, PropertyPath(XamlIlHelpers.vtd()));
            icon.IconVariant = IconVariant.Regular;
            icon.FontSize = 13.0;
            BindPath(icon, Visual.IsVisibleProperty, PropertyPath(XamlIlHelpers.vtf()));
            BindResource(icon, TemplatedControl.ForegroundProperty, "TextSecondary");
            icon.VerticalAlignment = VerticalAlignment.Top;
            context.PopParent();
            icon.EndInit();

            // Each PopParent closes the most recent PushParent, so pops must mirror pushes.
            // Otherwise later elements would be built against the wrong parent.
            context.PopParent();
            top.EndInit();

            var time = new TextBlock();
            time.BeginInit();
            row.Children.Add(time);
            context.PushParent(time);
            time.Classes.Add("numeric");
            BindPath(time, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.vup()));
            BindResource(time, TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(time, TextBlock.ForegroundProperty, "TextSecondary");
            time.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            time.EndInit();

            // Character ellipsis trims overflow on this line, and its visibility is bound
            // separately from its text.
            var detail = new TextBlock();
            detail.BeginInit();
            row.Children.Add(detail);
            context.PushParent(detail);
            BindPath(detail, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.vqy()));
            BindResource(detail, TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(detail, TextBlock.ForegroundProperty, "TextSecondary");
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            BindPath(detail, Visual.IsVisibleProperty, PropertyPath(XamlIlHelpers.vth()));
            context.PopParent();
            detail.EndInit();

            // Unlike detail, this line sets no visibility binding, only text, font size, colour
            // and trimming.
            var secondDetail = new TextBlock();
            secondDetail.BeginInit();
            row.Children.Add(secondDetail);
            context.PushParent(secondDetail);
            BindPath(secondDetail, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.vtj()));
            BindResource(secondDetail, TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(secondDetail, TextBlock.ForegroundProperty, "TextSecondary");
            secondDetail.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            secondDetail.EndInit();

            context.PopParent();
            row.EndInit();

            context.PopParent();
            card.EndInit();

            // Closing the root last, after every child has ended, completes the tree before it is
            // returned.
            context.PopParent();
            root.EndInit();
            return root;
        }
    }
}
