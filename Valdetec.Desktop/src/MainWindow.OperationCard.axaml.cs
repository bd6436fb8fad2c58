/*
 * Builds, entirely in code, the visual tree of a card for one operation, with every shown value
 * and visibility taken from string-named bindings resolved against the data context the card
 * receives. Build lays out a two-column, two-row grid: kind, status pill and target on the left of
 * row 0, stop and dismiss buttons on the right, and a details panel spanning both columns below.
 * The two helpers make small icons and captions that show or hide themselves from a bound path.
 * Each Build call returns a new tree, and nothing is shared between calls.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valdetec.Desktop;

public sealed partial class MainWindow : Window
{
  private static class OperationCardTemplate
  {
    public static object Build(IServiceProvider serviceProvider)
    {
      var card = new Border { Padding = new Thickness(12, 10, 12, 10) };
      card.Classes.Add("card");
      card.Classes.Add("operation");
      // The "failed" and "stopped" classes toggle with their bound flags, so styles can restyle
      // the whole card for those outcomes.
      card.BindClass("failed", new Binding("IsFailed"), null);
      card.BindClass("stopped", new Binding("IsCancelled"), null);

      var grid = new Grid
      {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        RowDefinitions = new RowDefinitions("Auto,Auto"),
        ColumnSpacing = 12,
        RowSpacing = 6
      };
      // Children added to the grid stay in row 0, column 0 unless Grid.SetRow or Grid.SetColumn
      // moves them.
      card.Child = grid;

      // Left: kind, status pill and target
      var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
      // The header sits in the star column, so it gets the width left over after the Auto actions
      // column, and the target text trims with an ellipsis when that runs short.
      grid.Children.Add(header);

      var kind = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
      kind.Classes.Add("strong");
      kind.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
      header.Children.Add(kind);

      var pill = new Border { VerticalAlignment = VerticalAlignment.Center };
      pill.Classes.Add("pill");
      // Each colour class follows its own outcome flag, and the pill stays hidden until IsFinished
      // is true.
      pill.BindClass("success", new Binding("IsDone"), null);
      pill.BindClass("warning", new Binding("IsCancelled"), null);
      pill.BindClass("danger", new Binding("IsFailed"), null);
      pill.Bind(Visual.IsVisibleProperty, new Binding("IsFinished"));
      header.Children.Add(pill);

      var pillContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
      pill.Child = pillContent;
      // Each outcome icon is bound to its own flag, so only the icons whose flag is true show
      // beside StatusText.
      pillContent.Children.Add(CreateIcon(FluentIcons.Common.Symbol.CheckmarkCircle, "IsDone"));
      pillContent.Children.Add(CreateIcon(FluentIcons.Common.Symbol.RecordStop, "IsCancelled"));
      pillContent.Children.Add(CreateIcon(FluentIcons.Common.Symbol.ErrorCircle, "IsFailed"));
      var status = new TextBlock();
      status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
      pillContent.Children.Add(status);

      var target = new TextBlock
      {
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
      };
      target.Classes.Add("caption");
      target.Bind(TextBlock.TextProperty, new Binding("TargetText"));
      // ObjectConverters.IsNotNull hides the target caption whenever TargetText is null.
      target.Bind(Visual.IsVisibleProperty, new Binding("TargetText") { Converter = ObjectConverters.IsNotNull });
      header.Children.Add(target);

      // Right: stop and dismiss
      var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
      // Column 1 is the Auto column, so the buttons keep their natural width.
      Grid.SetColumn(actions, 1);
      grid.Children.Add(actions);

      var stop = new Button { Content = "Stop", Padding = new Thickness(10, 3, 10, 3), FontSize = 12 };
      stop.Bind(Button.CommandProperty, new Binding("CancelCommand"));
      // Stop is tied to IsActive and dismiss to IsFinished, so which button shows depends on those
      // two flags.
      stop.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
      actions.Children.Add(stop);

      var dismiss = new Button { Padding = new Thickness(5) };
      dismiss.Classes.Add("icon");
      dismiss.Bind(Button.CommandProperty, new Binding("DismissCommand"));
      dismiss.Bind(Visual.IsVisibleProperty, new Binding("IsFinished"));
      AutomationProperties.SetName(dismiss, "Dismiss");
      dismiss.Content = CreateIcon(FluentIcons.Common.Symbol.Dismiss, null);
      actions.Children.Add(dismiss);

      // Extra content
      var details = new StackPanel { Spacing = 6 };
      Grid.SetRow(details, 1);
      // Row 1 with a span of 2 gives the details the full card width below both the header and the
      // buttons.
      Grid.SetColumnSpan(details, 2);
      grid.Children.Add(details);

      // Explain/Plan: plain-English step list
      var plan = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
      // The row's visibility depends on ExplainPlan not being null, while the icon inside it
      // follows HasPlan, so the two are controlled separately.
      plan.Bind(Visual.IsVisibleProperty, new Binding("ExplainPlan") { Converter = ObjectConverters.IsNotNull });
      details.Children.Add(plan);

      var planIcon = CreateIcon(FluentIcons.Common.Symbol.TextBulletList, "HasPlan");
      planIcon.VerticalAlignment = VerticalAlignment.Center;
      // Foreground follows the TextSecondary resource through an observable, so it updates if that
      // resource changes once the icon is in a tree.
      planIcon.Bind(TemplatedControl.ForegroundProperty, planIcon.GetResourceObservable("TextSecondary"));
      plan.Children.Add(planIcon);

      var planText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
      planText.Classes.Add("muted");
      planText.Bind(TextBlock.TextProperty, new Binding("ExplainPlan"));
      plan.Children.Add(planText);

      // Live operation: progress bar + ETA
      var progress = new ProgressBar { Height = 4, Maximum = 1 };
      progress.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
      progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
      // The fallback makes the bar show zero when ProgressFraction cannot be read from the data
      // context.
      progress.Bind(RangeBase.ValueProperty, new Binding("ProgressFraction") { FallbackValue = "0" });
      details.Children.Add(progress);

      var live = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
      live.Bind(Visual.IsVisibleProperty, new Binding("ShowProgressDetails"));
      details.Children.Add(live);

      // A true flag adds the "numeric" class to the speed and bytes captions but not to the step
      // caption.
      live.Children.Add(CreateOptionalCaption("SpeedText", true));
      live.Children.Add(CreateOptionalCaption("BytesText", true));
      live.Children.Add(CreateOptionalCaption("StepText", false));

      var estimating = new TextBlock { Text = "working out how long this will take…" };
      estimating.Classes.Add("caption");
      estimating.Bind(Visual.IsVisibleProperty, new Binding("IsEstimating"));
      live.Children.Add(estimating);

      var eta = new TextBlock();
      eta.Classes.Add("caption");
      // StringFormat wraps the bound value, so an EtaDisplay of "2 min" shows as "2 min in".
      eta.Bind(TextBlock.TextProperty, new Binding("EtaDisplay") { StringFormat = "{0} in" });
      live.Children.Add(eta);

      var stopping = new TextBlock { Text = "Stopping…" };
      stopping.Classes.Add("caption");
      stopping.Bind(Visual.IsVisibleProperty, new Binding("IsCancelling"));
      live.Children.Add(stopping);

      // Finished operation: result message
      var result = new TextBlock { TextWrapping = TextWrapping.Wrap };
      // "!IsFailed" negates the flag, so the result text is muted except on failure.
      result.BindClass("muted", new Binding("!IsFailed"), null);
      result.Bind(TextBlock.TextProperty, new Binding("ResultMessage"));
      result.Bind(Visual.IsVisibleProperty, new Binding("IsFinished"));
      details.Children.Add(result);

      return card;
    }

    /// <summary>
    /// Makes a 12-point regular Fluent icon. When visibilityPath is null, no visibility binding is
    /// set and the icon stays visible, as with the dismiss button.
    /// </summary>
    private static FluentIcons.Avalonia.SymbolIcon CreateIcon(FluentIcons.Common.Symbol symbol, string? visibilityPath)
    {
      var icon = new FluentIcons.Avalonia.SymbolIcon
      {
        Symbol = symbol,
        IconVariant = FluentIcons.Common.IconVariant.Regular,
        FontSize = 12
      };
      if (visibilityPath != null)
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
      return icon;
    }

    /// <summary>
    /// The caption is bound twice to the same path, once for its text and once for its visibility,
    /// so a null value hides it.
    /// </summary>
    private static TextBlock CreateOptionalCaption(string path, bool numeric)
    {
      var caption = new TextBlock();
      caption.Classes.Add("caption");
      if (numeric)
        caption.Classes.Add("numeric");
      caption.Bind(TextBlock.TextProperty, new Binding(path));
      caption.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = ObjectConverters.IsNotNull });
      return caption;
    }
  }
}
