/*
 * Builds the banner in code rather than markup, and answers the button's click by asking the
 * hosting window's launcher to open the product's web page, logging a warning when that fails.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Serilog;

namespace Valdetec.Desktop.Controls;

// The demo banner: a label naming the demo and a button that opens the full product's website.
public sealed partial class DemoBanner : StackPanel
{
	public DemoBanner()
	{
		Orientation = Orientation.Horizontal;
		Spacing = 12;

		var label = new TextBlock { Text = "ValdeTec Demo", VerticalAlignment = VerticalAlignment.Center };
		label.Classes.Add("h2");

		var button = new Button { Content = "Get the full ValdeTec", VerticalAlignment = VerticalAlignment.Center };
		button.Classes.Add("accent");
		ToolTip.SetTip(button, "Opens https://valdetec.example in your browser");
		// Screen readers get this name, since the tooltip alone is not read as the button's name.
		AutomationProperties.SetName(button, "Get the full ValdeTec at valdetec.example");
		button.Click += OnGetValdeTecClick;

		Children.Add(label);
		Children.Add(button);
	}

	private async void OnGetValdeTecClick(object? sender, RoutedEventArgs e)
	{
		try
		{
			// A banner not yet attached to a window has no top level, so the click then does
			// nothing.
			var launcher = TopLevel.GetTopLevel(this)?.Launcher;
			if (launcher is not null) await launcher.LaunchUriAsync(new Uri("https://valdetec.example")).ConfigureAwait(true);
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException)
		{
			Log.Warning(ex, "Opening the ValdeTec website failed.");
		}
	}
}
