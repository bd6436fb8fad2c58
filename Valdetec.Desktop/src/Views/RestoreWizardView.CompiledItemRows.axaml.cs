/*
 * Builds the control trees that the restore wizard view uses for its rows and panels. One is a
 * checkbox row for a RestoreItemRow, one is a header row for a RestoreSectionHeader, and two are
 * empty stack panels that differ only in spacing. Each Build method makes its own context from the
 * given service provider and creates a root control. It then works down the tree: it begins each
 * control's initialization, pushes the control as parent, sets its properties and bindings, and
 * finally pops it and ends initialization in reverse order. Bindings cast their runtime source to
 * the row or header type and read values through property-change notification. ProvideForProperty
 * fills the context's target-property slot only for the span of one markup-extension lookup.
 */
namespace Valdetec.Desktop.Views
{
    public sealed partial class RestoreWizardView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_29
        {
            /// <summary>
            /// Runs one markup-extension lookup with the context standing in as the
            /// IServiceProvider. The property slot is set before the call and cleared after it, so
            /// only this lookup sees which AvaloniaProperty is being served.
            /// </summary>
            private static T ProvideForProperty<T>(
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Valdetec.Desktop.Views.RestoreWizardView> context,
                global::Avalonia.AvaloniaProperty property,
                global::System.Func<global::System.IServiceProvider, T> provide)
            {
                // The extension's ProvideValue runs inside provide and can read this slot to learn
                // the property it is producing a value for.
                context.ProvideTargetProperty = property;
                T value = provide(context);
                // Resetting to null keeps the next lookup, possibly for a different property on a
                // different control, from seeing this property as its target.
                context.ProvideTargetProperty = null;
                return value;
            }

            /// <summary>
            /// Builds one selectable item row. The root is a CheckBox bound to a RestoreItemRow,
            /// and its content is a two-column grid: an accent-coloured icon on the left, and a
            /// stack with the title and a wrapping subtitle on the right. The checkbox is returned
            /// as object.
            /// </summary>
            public static object Build_4(global::System.IServiceProvider param)
            {
                // This context holds the intermediate root, the parent stack and the
                // target-property slot that every step below goes through.
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Valdetec.Desktop.Views.RestoreWizardView> __context = CreateContext(param);
                // Storing the new root on the context before anything else makes it reachable
                // through the context during the lookups that follow.
                __context.IntermediateRoot = new global::Avalonia.Controls.CheckBox();
                var __IntermediateRoot = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).BeginInit();
                // A typed alias of the root, so CheckBox members such as Content can be set
                // directly.
                var __that = (global::Avalonia.Controls.CheckBox)__IntermediateRoot;
                // The checkbox stays pushed for the whole build of its subtree and is popped last,
                // just before its EndInit.
                __context.PushParent(__that);
                // IsChecked follows the row's IsSelected. The setter lambda unboxes the incoming
                // value as bool and writes it back to the row cast from target.
                __that.Bind(
                    global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "IsSelected",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreItemRow)target).IsSelected,
                                         static (target, value) => ((global::Valdetec.Desktop.ViewModels.RestoreItemRow)target).IsSelected = (bool)value,
                                         typeof(bool)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        {
                            // TwoWay is what puts the setter lambda to use: a click on the box
                            // flows back into IsSelected instead of only showing the row's state.
                            Mode = global::Avalonia.Data.BindingMode.TwoWay,
                        }.ProvideValue(provider))
                );
                // The automation name reads the same Title the visible text shows, so assistive
                // tools announce the row by its title. A null setter means the value is only ever
                // read from the row.
                __that.Bind(
                    global::Avalonia.Automation.AutomationProperties.NameProperty,
                    ProvideForProperty(__context, global::Avalonia.Automation.AutomationProperties.NameProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "Title",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreItemRow)target).Title,
                                         null,
                                         typeof(string)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        .ProvideValue(provider))
                );
                // The grid becomes the checkbox's content, so the whole icon-and-text block is the
                // clickable label of the box.
                global::Avalonia.Controls.Grid __child = new global::Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid __that0 = __child;
                ((global::System.ComponentModel.ISupportInitialize)__child).BeginInit();
                // Content is assigned before the grid is pushed and filled. Its children are added
                // afterwards into a grid that is already attached.
                __that.Content = __child;
                __context.PushParent(__that0);
                // Capacity 2 matches exactly the two column definitions added next, so the list
                // never grows.
                global::Avalonia.Controls.ColumnDefinitions __columns = new global::Avalonia.Controls.ColumnDefinitions()
                {
                    Capacity = 2,
                };
                // The Auto column takes only the icon's measured width; the 0 passed here is
                // ignored for Auto sizing.
                __columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                // As the only star column, 1* takes all width left over. For example, in a
                // 300-wide row with a 14-wide icon and the 8 spacing, the text gets 278.
                __columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                __that0.ColumnDefinitions = __columns;
                // ColumnSpacing puts 8 units between the icon column and the text column.
                __that0.ColumnSpacing = 8;

                global::Avalonia.Controls.Controls __controls = __that0.Children;
                // The icon goes into column 0 by default, since no Grid.SetColumn call is made for
                // it.
                global::FluentIcons.Avalonia.SymbolIcon __child0 = new global::FluentIcons.Avalonia.SymbolIcon();
                global::FluentIcons.Avalonia.SymbolIcon __that1 = __child0;
                ((global::System.ComponentModel.ISupportInitialize)__child0).BeginInit();
                // The icon is added to the grid's children before its properties are set, and the
                // same add-then-configure order is used for every child below.
                __controls.Add(__child0);
                __context.PushParent(__that1);
                // The glyph comes from the row's Symbol, so each item can show its own icon; the
                // null setter makes it read-only.
                __that1.Bind(
                    global::FluentIcons.Avalonia.SymbolIcon.SymbolProperty,
                    ProvideForProperty(__context, global::FluentIcons.Avalonia.SymbolIcon.SymbolProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "Symbol",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreItemRow)target).Symbol,
                                         null,
                                         typeof(global::FluentIcons.Common.Symbol)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        .ProvideValue(provider))
                );
                __that1.IconVariant = global::FluentIcons.Common.IconVariant.Regular;
                __that1.FontSize = 14;
                // Top alignment plus the 2-unit top margin keep the icon beside the first text
                // line when the subtitle wraps onto several lines, rather than centred on the
                // whole block.
                __that1.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
                __that1.Margin = new global::Avalonia.Thickness(0, 2, 0, 0);
                // A dynamic resource looks up AccentBrush by key and keeps following it, so the
                // icon colour changes if the resource is replaced, for example on a theme switch.
                __that1.Bind(
                    global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush")
                          .ProvideValue(provider))
                );

                // The icon is finished: it is popped and then initialization ends, which is the
                // reverse of the BeginInit-then-push order used when it was started.
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child0).EndInit();
                // This fetches the same Children collection as before under a new local, so the
                // stack becomes the grid's second child.
                global::Avalonia.Controls.Controls __controls0 = __that0.Children;
                global::Avalonia.Controls.StackPanel __child1 = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel __that2 = __child1;
                ((global::System.ComponentModel.ISupportInitialize)__child1).BeginInit();
                __controls0.Add(__child1);
                __context.PushParent(__that2);
                // Column 1 places the title and subtitle stack in the star column, next to the
                // icon.
                global::Avalonia.Controls.Grid.SetColumn(__that2, 1);
                // Only 1 unit separates the title from the subtitle, so the two lines read as one
                // entry.
                __that2.Spacing = 1;
                global::Avalonia.Controls.Controls __controls1 = __that2.Children;
                global::Avalonia.Controls.TextBlock __child2 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock __that3 = __child2;
                ((global::System.ComponentModel.ISupportInitialize)__child2).BeginInit();
                __controls1.Add(__child2);
                __context.PushParent(__that3);
                // The title text is bound one-way from the row's Title.
                __that3.Bind(
                    global::Avalonia.Controls.TextBlock.TextProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.TextBlock.TextProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "Title",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreItemRow)target).Title,
                                         null,
                                         typeof(string)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        .ProvideValue(provider))
                );

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child2).EndInit();
                global::Avalonia.Controls.Controls __controls2 = __that2.Children;
                global::Avalonia.Controls.TextBlock __child3 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock __that4 = __child3;
                ((global::System.ComponentModel.ISupportInitialize)__child3).BeginInit();
                __controls2.Add(__child3);
                __context.PushParent(__that4);
                // The caption class lets styles defined elsewhere set the subtitle's appearance by
                // class selector.
                __that4.Classes.Add(@"caption");
                __that4.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                // With Wrap, a subtitle wider than 440 units breaks onto extra lines instead of
                // stretching the row. The limit applies even when the star column is wider.
                __that4.MaxWidth = 440;
                __that4.Bind(
                    global::Avalonia.Controls.TextBlock.TextProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.TextBlock.TextProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "Subtitle",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreItemRow)target).Subtitle,
                                         null,
                                         typeof(string)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        .ProvideValue(provider))
                );

                // Closing the subtitle; the pops that follow unwind the stack, grid and checkbox
                // in the reverse order they were pushed.
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child3).EndInit();

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child1).EndInit();

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child).EndInit();

                // This pop removes the root pushed at the start, leaving the parent stack as it
                // was when the method began.
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).EndInit();

                // The root is returned only after its EndInit, so the caller gets a fully
                // initialized checkbox.
                return __IntermediateRoot;
            }
            /// <summary>
            /// Builds a bare StackPanel with 6 units of spacing and no children or bindings.
            /// Nothing is pushed as parent because no markup lookups run inside it.
            /// </summary>
            public static object Build_5(global::System.IServiceProvider param)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Valdetec.Desktop.Views.RestoreWizardView> __context = CreateContext(param);
                // Spacing is set next at Template priority, so a value set on the panel with a
                // higher priority takes precedence over it.
                __context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                var __IntermediateRoot = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).BeginInit();
                ((global::Avalonia.AvaloniaObject)__IntermediateRoot).SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 6d, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).EndInit();
                return __IntermediateRoot;
            }
            /// <summary>
            /// Builds a section header row for a RestoreSectionHeader. It has a fixed Verified icon
            /// in the secondary text colour, a muted title with a fixed suffix, and a wrapping
            /// note. Unlike the item row there is no checkbox, so nothing here can be toggled.
            /// </summary>
            public static object Build_6(global::System.IServiceProvider param)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Valdetec.Desktop.Views.RestoreWizardView> __context = CreateContext(param);
                __context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                var __IntermediateRoot = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).BeginInit();
                var __that5 = (global::Avalonia.Controls.Grid)__IntermediateRoot;
                __context.PushParent(__that5);
                // The same Auto-plus-star column layout and 8-unit gap as the item row keep the
                // header's icon and text lined up with the item rows.
                global::Avalonia.Controls.ColumnDefinitions __columns = new global::Avalonia.Controls.ColumnDefinitions()
                {
                    Capacity = 2,
                };
                __columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                __columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                __that5.ColumnDefinitions = __columns;
                __that5.ColumnSpacing = 8;
                // The 2-unit top margin sits on the whole grid, pushing the entire header down
                // slightly, not just the icon.
                __that5.Margin = new global::Avalonia.Thickness(0, 2, 0, 0);

                global::Avalonia.Controls.Controls __controls0 = __that5.Children;
                global::FluentIcons.Avalonia.SymbolIcon __child = new global::FluentIcons.Avalonia.SymbolIcon();
                global::FluentIcons.Avalonia.SymbolIcon __that0 = __child;
                ((global::System.ComponentModel.ISupportInitialize)__child).BeginInit();
                __controls0.Add(__child);
                __context.PushParent(__that0);
                // The symbol is set directly rather than bound, so every header shows the same
                // Verified glyph whatever its data.
                __that0.Symbol = global::FluentIcons.Common.Symbol.Verified;
                __that0.IconVariant = global::FluentIcons.Common.IconVariant.Regular;
                __that0.FontSize = 14;
                __that0.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
                __that0.Margin = new global::Avalonia.Thickness(0, 2, 0, 0);
                // The icon uses the TextSecondary resource rather than the accent brush, setting
                // headers apart from selectable items.
                __that0.Bind(
                    global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextSecondary")
                          .ProvideValue(provider))
                );

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child).EndInit();
                global::Avalonia.Controls.Controls __controls1 = __that5.Children;
                global::Avalonia.Controls.StackPanel __child0 = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel __that1 = __child0;
                ((global::System.ComponentModel.ISupportInitialize)__child0).BeginInit();
                __controls1.Add(__child0);
                __context.PushParent(__that1);
                // Column 1 is the star column, so the title and note take the width left after the
                // icon and gap.
                global::Avalonia.Controls.Grid.SetColumn(__that1, 1);
                __that1.Spacing = 1;
                global::Avalonia.Controls.Controls __controls2 = __that1.Children;
                global::Avalonia.Controls.TextBlock __child1 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock __that2 = __child1;
                ((global::System.ComponentModel.ISupportInitialize)__child1).BeginInit();
                __controls2.Add(__child1);
                __context.PushParent(__that2);
                // The muted class gives the title the style that class selectors define for it.
                __that2.Classes.Add(@"muted");
                // The title binding reads RestoreSectionHeader.Title, a different source type than
                // the item row's, so it only works under a header's data context.
                __that2.Bind(
                    global::Avalonia.Controls.TextBlock.TextProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.TextBlock.TextProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "Title",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreSectionHeader)target).Title,
                                         null,
                                         typeof(string)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        {
                            // The format places the title in {0}, so a header titled "Photos"
                            // shows "Photos — not offered yet".
                            StringFormat = @"{0} — not offered yet",
                        }.ProvideValue(provider))
                );

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child1).EndInit();
                global::Avalonia.Controls.Controls __controls3 = __that1.Children;
                global::Avalonia.Controls.TextBlock __child2 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock __that3 = __child2;
                ((global::System.ComponentModel.ISupportInitialize)__child2).BeginInit();
                __controls3.Add(__child2);
                __context.PushParent(__that3);
                // The note uses the same caption class as the item subtitle, so both kinds of
                // secondary text can share one style.
                __that3.Classes.Add(@"caption");
                // Unlike the item subtitle, no MaxWidth is set, so the note wraps at whatever
                // width the star column gives it.
                __that3.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                // Note is read one-way from the header; a null setter leaves the header unchanged
                // by the view.
                __that3.Bind(
                    global::Avalonia.Controls.TextBlock.TextProperty,
                    ProvideForProperty(__context, global::Avalonia.Controls.TextBlock.TextProperty, provider =>
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                 .Property(
                                     new global::Avalonia.Data.Core.ClrPropertyInfo(
                                         "Note",
                                         static target => ((global::Valdetec.Desktop.ViewModels.RestoreSectionHeader)target).Note,
                                         null,
                                         typeof(string)),
                                     global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                 .Build())
                        .ProvideValue(provider))
                );

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child2).EndInit();

                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__child0).EndInit();

                // The final pop removes the grid root. Its EndInit comes after every child has
                // finished, keeping the nesting order of the other builders.
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).EndInit();
                return __IntermediateRoot;
            }
            /// <summary>
            /// Builds a bare StackPanel like Build_5 but with 8 units of spacing at Template
            /// priority, again with no children, bindings or parent pushes.
            /// </summary>
            public static object Build_7(global::System.IServiceProvider param)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Valdetec.Desktop.Views.RestoreWizardView> __context = CreateContext(param);
                __context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                var __IntermediateRoot = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).BeginInit();
                ((global::Avalonia.AvaloniaObject)__IntermediateRoot).SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 8d, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)__IntermediateRoot).EndInit();
                // As in Build_5, the root is returned right after EndInit, with Spacing as its
                // only value set.
                return __IntermediateRoot;
            }
        }
    }
}
