/*
 * Builds the transcript's row controls in code for the messages view: a pill-shaped day separator
 * and a voice-message body with play/pause, progress, duration and optional transcript text. Each
 * control binds by property name to its row's DataContext, so the same builders serve every item.
 * A separate callback runs a queued "load earlier" request only if the shown conversation has not
 * changed.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class MessagesView : UserControl
{
    // Runs a queued "load earlier" only if the same conversation is still shown.
    private Action CreateLoadEarlierCallback(TranscriptViewModel? transcript) => () =>
    {
        // The flag is cleared before the checks, so it is reset even when this run ends up loading
        // nothing.
        _loadEarlierQueued = false;
        // The captured transcript is compared by reference with the current one, so a request
        // queued before a conversation switch is dropped; ShouldLoadEarlier is re-checked because
        // the scroll state may have changed since queueing.
        if (ReferenceEquals(_transcript, transcript) && ShouldLoadEarlier())
            transcript?.LoadEarlierCommand.Execute(null);
    };

    // Day separator row in the transcript.
    private static Control BuildDaySeparator()
    {
        var border = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 6),
            Padding = new Thickness(12, 3, 12, 3),
            CornerRadius = new CornerRadius(10),
        };
        // A resource observable keeps the background in step with later changes to the SurfaceAlt
        // resource, unlike a one-time lookup.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceAlt"));

        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        label.Classes.Add("caption");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        border.Child = label;

        return border;
    }

    // Voice message content: play/pause button, position, duration and transcript.
    private static Control BuildVoiceMessage()
    {
        // The width range keeps voice bubbles between 220 and 320 pixels whatever the duration
        // text.
        var root = new StackPanel
        {
            Spacing = 4,
            MinWidth = 220,
            MaxWidth = 320,
        };

        // Button and duration take their natural width; the star column gives the progress bar all
        // remaining space.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        root.Children.Add(row);

        var playButton = new Button
        {
            Width = 30,
            Height = 30,
            Padding = new Thickness(6),
        };
        playButton.Classes.Add("icon");
        playButton.Bind(Button.CommandProperty, new Binding("PlayPauseCommand"));
        playButton.Bind(ToolTip.TipProperty, new Binding("PlaybackHint"));
        playButton.Bind(AutomationProperties.NameProperty, new Binding("PlaybackHint"));
        row.Children.Add(playButton);

        // A Panel overlays both icons in one spot; the opposite IsPlaying bindings leave exactly
        // one visible.
        var icons = new Panel();
        playButton.Content = icons;

        var playIcon = new SymbolIcon
        {
            Symbol = Symbol.Play,
            IconVariant = IconVariant.Filled,
            FontSize = 14,
        };
        playIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsPlaying"));
        icons.Children.Add(playIcon);

        var pauseIcon = new SymbolIcon
        {
            Symbol = Symbol.Pause,
            IconVariant = IconVariant.Filled,
            FontSize = 14,
        };
        pauseIcon.Bind(Visual.IsVisibleProperty, new Binding("IsPlaying"));
        icons.Children.Add(pauseIcon);

        // With a 0 to 1 range, PlaybackProgress is read as a fraction: 0.25 fills a quarter of the
        // bar.
        var position = new ProgressBar
        {
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0,
            Maximum = 1,
        };
        Grid.SetColumn(position, 1);
        position.Classes.Add("audioPosition");
        position.Bind(ProgressBar.ValueProperty, new Binding("PlaybackProgress"));
        AutomationProperties.SetName(position, "How far the recording has played");
        row.Children.Add(position);

        var duration = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(duration, 2);
        duration.Classes.Add("bubbleSecondary");
        duration.Classes.Add("numeric");
        duration.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        row.Children.Add(duration);

        var transcriptText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        transcriptText.Classes.Add("bubbleSecondary");
        transcriptText.Bind(TextBlock.TextProperty, new Binding("TranscriptText"));
        // The transcript line is hidden while HasTranscript is false, so it takes no space.
        transcriptText.Bind(Visual.IsVisibleProperty, new Binding("HasTranscript"));
        root.Children.Add(transcriptText);

        return root;
    }
}
