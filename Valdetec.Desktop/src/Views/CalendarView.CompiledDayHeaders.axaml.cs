/*
 * Three static builders each make a fresh control tree from the given service provider: a one-row
 * UniformGrid, a clickable day-header Button, and a CalendarLanePanel with a fixed lane height.
 * Build_10 does most of the work. It tags the button with style classes and binds the selected
 * class, the automation name and the command parameter to the item's own data context, while the
 * command itself comes from the nearest UserControl's CalendarPageViewModel. It then fills the
 * button with a horizontal row of a caption, a date badge and a backup mark. Within each builder
 * the shared context must see every PushParent matched by a PopParent in reverse order, and every
 * ProvideTargetProperty set cleared once its binding is resolved.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using DA = Valdetec.Core.Abstractions;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
    private partial class XamlClosure_9
    {
        /// <summary>
        /// The grid gets Rows = 1 at Template priority, so a local value set later takes
        /// precedence. With no column count set, UniformGrid derives columns from the child count:
        /// seven children give one row of seven equal-width cells.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            // Each call creates its own context from the provider, so separate builds never share
            // parent stacks or target-property state.
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Avalonia.Controls.Primitives.UniformGrid();
            object grid = context.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((Avalonia.AvaloniaObject)grid).SetValue<int>(Avalonia.Controls.Primitives.UniformGrid.RowsProperty, 1, Avalonia.Data.BindingPriority.Template);
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            return grid;
        }

        /// <summary>
        /// The button is the only control here with data bindings, so it depends on being created
        /// for an item whose data context exposes the properties behind vmu, vna, vpi, vmw, vmy and
        /// vnf.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Avalonia.Controls.Button();
            object rootObject = context.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)rootObject).BeginInit();
            Avalonia.Controls.Button button = (global::Avalonia.Controls.Button)rootObject;
            // The root button is pushed first and popped last, just before its EndInit. Ancestor
            // lookups and binding resolution for everything nested below see it as the outermost
            // parent.
            context.PushParent(button);
            object rootToInit = rootObject;
            global::Avalonia.Controls.Button dayButton = button;
            ((Avalonia.StyledElement)dayButton).Classes.Add("dayHeader");
            global::Avalonia.Controls.Button selectedTarget = dayButton;
            // The vmu path is read through an INPC accessor held by weak reference. The class
            // updates when the item raises PropertyChanged, and the binding does not keep the item
            // alive on its own.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension selectedBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vmu(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> selectedContext = context;
            // While the extension resolves, the target is marked as the selected class rather than
            // a real property. It is reset to null straight after so the next extension never sees
            // a stale target.
            context.ProvideTargetProperty = "class:selected";
            global::Avalonia.Data.CompiledBinding selectedValue = selectedBinding.ProvideValue((IServiceProvider)selectedContext);
            context.ProvideTargetProperty = null;
            global::Avalonia.Data.BindingBase classBinding = selectedValue;
            // BindClass adds "selected" when the bound value is true and removes it when false.
            // The null fallback means no value is forced when the binding cannot resolve.
            Avalonia.StyledElementExtensions.BindClass((Avalonia.StyledElement)selectedTarget, "selected", classBinding, (object)null);
            global::Avalonia.Controls.Button nameTarget = dayButton;
            global::Avalonia.AttachedProperty<global::System.String> nameProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension nameBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vna(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> nameContext = context;
            // Binding AutomationProperties.Name gives screen readers a per-day label drawn from
            // the vna value, independent of the visual caption.
            context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
            global::Avalonia.Data.CompiledBinding nameValue = nameBinding.ProvideValue((IServiceProvider)nameContext);
            context.ProvideTargetProperty = null;
            ((Avalonia.AvaloniaObject)nameTarget).Bind((Avalonia.AvaloniaProperty)nameProperty, (Avalonia.Data.BindingBase)nameValue);
            global::Avalonia.Controls.Button commandTarget = dayButton;
            global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty = global::Avalonia.Controls.Button.CommandProperty;
            // The path climbs to the first UserControl ancestor, at level 0, reads its DataContext
            // and casts it to CalendarPageViewModel before reading vnc. Every day button therefore
            // shares one command from the page view model, not from the day item. If the
            // ancestor's DataContext is not that type, the cast fails and the command stays unset.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension commandBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<global::Valdetec.Desktop.ViewModels.CalendarPageViewModel>().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vnc(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> commandContext = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            global::Avalonia.Data.CompiledBinding commandValue = commandBinding.ProvideValue((IServiceProvider)commandContext);
            context.ProvideTargetProperty = null;
            ((Avalonia.AvaloniaObject)commandTarget).Bind((Avalonia.AvaloniaProperty)commandProperty, (Avalonia.Data.BindingBase)commandValue);
            global::Avalonia.Controls.Button parameterTarget = dayButton;
            // A binding with no path resolves to the data context itself, so the whole day item
            // becomes the command parameter.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension parameterBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> parameterContext = context;
            context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::System.Object>)global::Avalonia.Controls.Button.CommandParameterProperty;
            global::Avalonia.Data.CompiledBinding parameterValue = parameterBinding.ProvideValue((IServiceProvider)parameterContext);
            context.ProvideTargetProperty = null;
            // abqs receives the button and the binding resolved for CommandParameterProperty,
            // rather than going through a typed Bind call like the other properties.
            global::CompiledAvaloniaXaml.XamlDynamicSetters.abqs(parameterTarget, parameterValue);
            global::Avalonia.Controls.Button contentHost = dayButton;
            Avalonia.Controls.StackPanel headerPanel = new global::Avalonia.Controls.StackPanel();
            Avalonia.Controls.StackPanel headerPanelRef = headerPanel;
            ((System.ComponentModel.ISupportInitialize)headerPanel).BeginInit();
            ((Avalonia.Controls.ContentControl)contentHost).Content = (global::System.Object)headerPanel;
            Avalonia.Controls.StackPanel headerPanelInit = headerPanelRef;
            Avalonia.Controls.StackPanel panel = headerPanelInit;
            context.PushParent(panel);
            // Children are laid out left to right with 6 units between them: caption, then badge,
            // then backup mark, in the order they are added below.
            panel.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            panel.Spacing = (global::System.Double)6;
            Avalonia.Controls.StackPanel panelForBadge = panel;
            global::Avalonia.Controls.Controls panelChildren = ((Avalonia.Controls.Panel)panel).Children;
            Avalonia.Controls.TextBlock captionText = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock captionTextRef = captionText;
            ((System.ComponentModel.ISupportInitialize)captionText).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)panelChildren).Add((global::Avalonia.Controls.Control)captionText);
            global::Avalonia.Controls.TextBlock captionInit = captionTextRef;
            global::Avalonia.Controls.TextBlock currentText = captionInit;
            // The caption is pushed as the current parent for the duration of its own binding
            // setup and popped again before the panel's next child is created.
            context.PushParent(currentText);
            global::Avalonia.Controls.TextBlock caption = currentText;
            ((Avalonia.StyledElement)caption).Classes.Add("caption");
            global::Avalonia.Controls.TextBlock captionTarget = caption;
            global::Avalonia.StyledProperty<global::System.String> captionTextProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The caption text comes from vpi on the day item and is centred vertically, so it
            // lines up with the taller badge beside it.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension captionBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vpi(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> captionContext = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding captionValue = captionBinding.ProvideValue((IServiceProvider)captionContext);
            context.ProvideTargetProperty = null;
            ((Avalonia.AvaloniaObject)captionTarget).Bind((Avalonia.AvaloniaProperty)captionTextProperty, (Avalonia.Data.BindingBase)captionValue);
            ((Avalonia.Layout.Layoutable)caption).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            // Popping here returns the panel to the top of the parent stack before the badge
            // border is built.
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)captionInit).EndInit();
            // panelForBadge still refers to the same StackPanel, so the badge becomes the second
            // child.
            global::Avalonia.Controls.Controls badgeChildren = ((Avalonia.Controls.Panel)panelForBadge).Children;
            Avalonia.Controls.Border badgeBorder = new global::Avalonia.Controls.Border();
            global::Avalonia.Controls.Border badgeBorderRef = badgeBorder;
            ((System.ComponentModel.ISupportInitialize)badgeBorder).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)badgeChildren).Add((global::Avalonia.Controls.Control)badgeBorder);
            global::Avalonia.Controls.Border badgeInit = badgeBorderRef;
            global::Avalonia.Controls.Border currentBorder = badgeInit;
            context.PushParent(currentBorder);
            global::Avalonia.Controls.Border badge = currentBorder;
            ((Avalonia.StyledElement)badge).Classes.Add("dateBadge");
            global::Avalonia.Controls.Border todayTarget = badge;
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension todayBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vmw(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> todayContext = context;
            // The today class is toggled on the badge border, not on the button, so styles can
            // highlight only the date number for the current day.
            context.ProvideTargetProperty = "class:today";
            global::Avalonia.Data.CompiledBinding todayValue = todayBinding.ProvideValue((IServiceProvider)todayContext);
            context.ProvideTargetProperty = null;
            // The classBinding variable is reused for the second class binding. Only its current
            // value matters, because BindClass received the earlier one already.
            classBinding = todayValue;
            Avalonia.StyledElementExtensions.BindClass((Avalonia.StyledElement)todayTarget, "today", classBinding, (object)null);
            global::Avalonia.Controls.Border badgeHost = badge;
            Avalonia.Controls.TextBlock dayNumberText = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock dayNumberRef = dayNumberText;
            ((System.ComponentModel.ISupportInitialize)dayNumberText).BeginInit();
            ((global::Avalonia.Controls.Decorator)badgeHost).Child = (global::Avalonia.Controls.Control)dayNumberText;
            global::Avalonia.Controls.TextBlock dayNumberInit = dayNumberRef;
            currentText = dayNumberInit;
            context.PushParent(currentText);
            global::Avalonia.Controls.TextBlock dayNumber = currentText;
            ((Avalonia.StyledElement)dayNumber).Classes.Add("strong");
            global::Avalonia.Controls.TextBlock dayNumberTarget = dayNumber;
            global::Avalonia.StyledProperty<global::System.String> dayNumberProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The day number text is bound through vmy and centred both ways inside the badge.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension dayNumberBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vmy(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> dayNumberContext = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding dayNumberValue = dayNumberBinding.ProvideValue((IServiceProvider)dayNumberContext);
            context.ProvideTargetProperty = null;
            ((Avalonia.AvaloniaObject)dayNumberTarget).Bind((Avalonia.AvaloniaProperty)dayNumberProperty, (Avalonia.Data.BindingBase)dayNumberValue);
            ((Avalonia.Layout.Layoutable)dayNumber).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
            ((Avalonia.Layout.Layoutable)dayNumber).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            // Two pops follow: the first for the day-number text, the second for the badge border.
            // Together they unwind back to the StackPanel.
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)dayNumberInit).EndInit();
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)badgeInit).EndInit();
            // The backup mark is appended as the third and last child of the same panel.
            global::Avalonia.Controls.Controls markChildren = ((Avalonia.Controls.Panel)panelForBadge).Children;
            Avalonia.Controls.Border backupBorder = new global::Avalonia.Controls.Border();
            global::Avalonia.Controls.Border backupBorderRef = backupBorder;
            ((System.ComponentModel.ISupportInitialize)backupBorder).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)markChildren).Add((global::Avalonia.Controls.Control)backupBorder);
            global::Avalonia.Controls.Border backupInit = backupBorderRef;
            currentBorder = backupInit;
            context.PushParent(currentBorder);
            global::Avalonia.Controls.Border backupMark = currentBorder;
            ((Avalonia.StyledElement)backupMark).Classes.Add("backupMark");
            global::Avalonia.Controls.Border backupVisibleTarget = backupMark;
            global::Avalonia.StyledProperty<global::System.Boolean> visibleProperty = global::Avalonia.Visual.IsVisibleProperty;
            // IsVisible is bound to vnf on the day item. When the value is false the mark is
            // hidden and, by Avalonia layout rules, takes no space in the row.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension backupBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.vnf(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> backupContext = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            global::Avalonia.Data.CompiledBinding backupValue = backupBinding.ProvideValue((IServiceProvider)backupContext);
            context.ProvideTargetProperty = null;
            ((Avalonia.AvaloniaObject)backupVisibleTarget).Bind((Avalonia.AvaloniaProperty)visibleProperty, (Avalonia.Data.BindingBase)backupValue);
            // The tooltip is a fixed string set directly, not bound, so it reads the same for
            // every day.
            global::Avalonia.Controls.ToolTip.SetTip((global::Avalonia.Controls.Control)backupMark, "This backup was made on this day");
            global::Avalonia.Controls.Border backupHost = backupMark;
            Avalonia.Controls.TextBlock backupText = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock backupTextRef = backupText;
            ((System.ComponentModel.ISupportInitialize)backupText).BeginInit();
            ((global::Avalonia.Controls.Decorator)backupHost).Child = (global::Avalonia.Controls.Control)backupText;
            // The inner label is a literal with no bindings. That is why it is never pushed as a
            // parent and gets its EndInit immediately.
            backupTextRef.Text = "Backup";
            ((System.ComponentModel.ISupportInitialize)backupTextRef).EndInit();
            // The remaining pops close the backup border, then the StackPanel, then the root
            // button. Each is followed by the matching EndInit, innermost first.
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)backupInit).EndInit();
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)headerPanelInit).EndInit();
            context.PopParent();
            ((System.ComponentModel.ISupportInitialize)rootToInit).EndInit();
            // The same button instance stored as the intermediate root is returned, fully
            // initialized.
            return rootObject;
        }

        /// <summary>
        /// The CalendarLanePanel gets LaneHeight 22 at Template priority and no children. Contents
        /// are expected to be added to the returned panel by whatever uses it.
        /// </summary>
        public static object Build_11(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<CalendarView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Valdetec.Desktop.Controls.CalendarLanePanel();
            object lanePanel = context.IntermediateRoot;
            ((System.ComponentModel.ISupportInitialize)lanePanel).BeginInit();
            ((Avalonia.AvaloniaObject)lanePanel).SetValue<double>(Valdetec.Desktop.Controls.CalendarLanePanel.LaneHeightProperty, 22d, Avalonia.Data.BindingPriority.Template);
            ((System.ComponentModel.ISupportInitialize)lanePanel).EndInit();
            return lanePanel;
        }
    }
}
