using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace Valdetec.Desktop.Charts;

/// <summary>
/// Draws a chart for saving as an image. The graph itself is <see cref="ChartRenderer"/>; this
/// wraps it with a title and up to two lines of text above it, on the palette's surface.
/// </summary>
public static class ChartImage
{
	/// <summary>The size of a saved chart, in pixels.</summary>
	public static readonly PixelSize Pixels = new(1600, 900);

	private const double Scale = 2;

	private const double Margin = 28;

	/// <summary>
	/// The chart as a PNG of <see cref="Pixels"/>, in the application's current colours with the
	/// main series in <paramref name="accent"/>, its title above and the two lines under it.
	/// </summary>
	public static byte[] Png(ChartModel model, string headline, string detail, Color accent)
	{
		ArgumentNullException.ThrowIfNull(model);
		var application = Application.Current;
		var palette = ChartPalette.For(application, application?.ActualThemeVariant ?? ThemeVariant.Light).WithMain(accent);
		using var bitmap = new RenderTargetBitmap(Pixels, new Vector(96 * Scale, 96 * Scale));
		using (var context = bitmap.CreateDrawingContext())
		{
			Draw(context, new Size(Pixels.Width / Scale, Pixels.Height / Scale), model, headline, detail, palette);
		}
		using var png = new MemoryStream();
		bitmap.Save(png);
		return png.ToArray();
	}

	internal static void Draw(DrawingContext context, Size size, ChartModel model, string headline, string detail, ChartPalette palette)
	{
		context.FillRectangle(palette.Surface, new Rect(size));

		var title = ChartRenderer.Text(model.Title, palette, 20, palette.TextPrimary, strong: true);
		context.DrawText(title, new Point(Margin, 24));
		var top = 24 + title.Height + 6;
		foreach (var line in new[] { headline, detail })
		{
			// Empty lines are skipped and take no vertical space.
			if (line.Length == 0) continue;
			var text = ChartRenderer.Text(line, palette, 13, palette.TextSecondary);
			context.DrawText(text, new Point(Margin, top));
			top += text.Height + 3;
		}

		// The plot starts 14 below the text and stops 22 (Margin − 6) above the bottom: at 800 ×
		// 450 with a 27-high title and no lines, top is 57 and the plot is 744 × 357.
		var axes = new Rect(Margin, top + 14, size.Width - 2 * Margin, size.Height - top - 14 - Margin + 6);
		ChartRenderer.Draw(context, axes, model, palette);
	}
}
