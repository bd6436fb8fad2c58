using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>The records power-user screen: filters + columns + sort + the two live-visual columns.</summary>
public sealed partial class RecordsView : UserControl
{
    private ScrollViewer? _hscroll; // the inner horizontal ScrollViewer (wheel -> sideways)
    private bool _keepHScrollbar;   // sideways scrollbar shown only while hovering the list

    public RecordsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Set on each DataContext change so a newly assigned view model gets the clock too.
            if (DataContext is RecordsPageViewModel vm) vm.ElapsedFunc = () => PageElapsed();
        };

        AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            // Mouse wheel = SIDEWAYS scrolling (one more horizontal direction).
            // Shift+wheel arrives as Delta.X on Windows; fall back to Delta.Y.
            if (_hscroll is { Viewport.Width: > 0 } hs && hs.Extent.Width > hs.Viewport.Width + 0.5)
            {
                double delta = e.Delta.X != 0 ? e.Delta.X : e.Delta.Y;
                if (delta != 0)
                {
                    double max = hs.Extent.Width - hs.Viewport.Width;
                    // One wheel notch (delta -1) moves 48px. With extent 1200 and viewport 800, max
                    // is 400, so offset 380 + 48 = 428 is clamped to 400.
                    hs.Offset = new Vector(Math.Clamp(hs.Offset.X - delta * 48, 0, max), hs.Offset.Y);
                    // Marked handled only when a sideways move happened, so the window does not
                    // also scroll vertically.
                    e.Handled = true;
                }
            }
            // No horizontal overflow -> leave the event so the window scrolls vertically.
        }, RoutingStrategies.Tunnel);

        // Sideways scrollbar only shows while the pointer is over the list; the wheel still scrolls
        // horizontally either way (the tunnel handler above runs regardless).
        if (List is { } vs)
        {
            vs.PointerEntered += (_, _) =>
            {
                // The flag records hover state even while _hscroll is null.
                _keepHScrollbar = true;
                if (_hscroll is { }) _hscroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            };
            vs.PointerExited += (_, _) =>
            {
                _keepHScrollbar = false;
                if (_hscroll is { }) _hscroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            };
        }
    }

    private RecordsPageViewModel? Vm => DataContext as RecordsPageViewModel;
    /// <summary>Wall-clock for the ticking "time since" cells.</summary>
    private DateTimeOffset PageElapsed() => DateTimeOffset.UtcNow;

    // Column widths at render time — from the resolved layout (pinned Width, or the measured Auto width).
    private static bool AutoCol(RecordsColumn c) => c.Width == null;
    /// <summary>
    /// Pinned Width wins, then the measured AutoWidth, and 0 before any measurement.
    /// </summary>
    private static double Fixed(RecordsColumn c) => c.Width ?? c.AutoWidth ?? 0;
    // Ticker-window columns render a ShareBar + number; pinned-only columns keep a fixed 30px cell.
    private static bool WindowCol(RecordsColumn c) => c.WindowWeight != null && c.Width == null;
    /// <summary>
    /// WindowCol requires Width to be null, so only the measured width applies here.
    /// </summary>
    private static double WindowWidth(RecordsColumn c) => c.AutoWidth ?? 0;

    private void OnListLoaded(object? sender, RoutedEventArgs e)
    {
        if (List.FindDescendantOfType<ScrollViewer>() is not { } sv) return;
        sv.HorizontalSnapPointsAlignment = SnapPointsAlignment.Near;
        sv.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) =>
        {
            // ScrollChanged fires on every scroll; the check skips re-setting a value already
            // false.
            if (sv.IsScrollInertiaEnabled) sv.IsScrollInertiaEnabled = false;
        }, RoutingStrategies.Tunnel);
    }

    // Column divider: a 1px rule centred on the control's own background.
    private static readonly FuncControlTemplate ColumnDividerTemplate = new((_, _) =>
    {
        var root = new Border();
        root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        // The rule stays 1px and centred whatever width the divider control gets.
        var rule = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Center };
        rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable("BorderSubtle"));
        root.Child = rule;
        return root;
    });

    // Filter chips wrap left to right.
    private static readonly FuncTemplate<Panel?> ChipsPanelTemplate =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    // One filter chip: accent while active, as tall as the date filter in the toolbar.
    private static readonly FuncDataTemplate<object> FilterChipTemplate = new((_, _) =>
    {
        var chip = new Button
        {
            Padding = new Thickness(ColumnGap, 4, ColumnGap, 4),
            Margin = new Thickness(0, 0, 6, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        chip.Classes.Add("quiet");
        chip.Classes.Add("chip");
        chip.BindClass("accent", new Binding("IsActive"), null!);
        // Resolved by name, so the chip follows the date filter's height as it changes.
        chip.Bind(MinHeightProperty, new Binding("Bounds.Height") { ElementName = "ToolbarDateFilter" });
        chip.Bind(IsVisibleProperty, new Binding("IsAvailable"));
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The chip's DataContext is the filter item, so the command comes from the enclosing
        // UserControl's DataContext.
        chip.Bind(Button.CommandProperty, new Binding("DataContext.ToggleFilterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty binding passes the filter item itself as the command parameter.
        chip.Bind(Button.CommandParameterProperty, new Binding());
        return chip;
    });

    // Column chooser entry: shows or hides one column.
    private static readonly FuncDataTemplate<object> ColumnToggleTemplate = new((_, _) =>
    {
        var box = new CheckBox { Margin = new Thickness(0, 3, 0, 3) };
        box.Bind(ContentControl.ContentProperty, new Binding("Header"));
        // TwoWay so ticking the box writes back to the column's IsVisible.
        box.Bind(ToggleButton.IsCheckedProperty, new Binding("IsVisible") { Mode = BindingMode.TwoWay });
        return box;
    });

    // Share row: name, share bar and the number at the right.
    private static readonly FuncDataTemplate<object> ShareRowTemplate = new((_, _) =>
    {
        // Each row is its own Grid. After the value column and 20px of spacing, name gets 2/5 and
        // bar 3/5 of the rest: at 500px with a 36px value that leaves 444, so name gets 177.6 and
        // bar 266.4. A transparent background keeps the gaps hit-testable so the tooltip shows
        // anywhere on the row.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,3*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 1, 0, 1),
            Background = Brushes.Transparent,
        };
        row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var bar = new ShareBar { Height = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(bar, 1);
        bar.Bind(ShareBar.SegmentsProperty, new Binding("Segments"));
        bar.Bind(ShareBar.TrackProperty, bar.GetResourceObservable("BarTrack"));
        // Screen readers get the same text as the tooltip.
        bar.Bind(AutomationProperties.NameProperty, new Binding("Tooltip"));
        row.Children.Add(bar);

        // Without this floor, rows with shorter numbers would get wider bars than their
        // neighbours.
        var value = new TextBlock
        {
            MinWidth = 36,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(value, 2);
        value.Classes.Add("caption");
        value.Classes.Add("numeric");
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        row.Children.Add(value);

        return row;
    });

    // Items laid out in a single row of equal cells.
    private static readonly FuncTemplate<Panel?> StripPanelTemplate =
        new(() => new UniformGrid { Rows = 1 });
}
