using Avalonia;
using Avalonia.Controls;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Fits a top-level window onto its monitor: the preferred size is capped to
/// the working area, the minimum is softened to match, and the position is
/// centered (or pinned to the origin when the area is smaller than the window).
/// </summary>
public static class WindowFit
{
    // Headroom kept around the fitted window, so the title bar stays reachable.
    private const double Margin = 0.96;

    /// <param name="workingArea">The monitor's usable pixel rectangle.</param>
    /// <param name="scaling">The monitor's DPI scale (device pixels per unit).</param>
    /// <param name="preferred">The window's preferred size, in device-independent units.</param>
    /// <param name="minimum">The window's minimum size, in device-independent units.</param>
    public static WindowFitResult Fit(
        PixelRect workingArea,
        double scaling,
        Size preferred,
        Size minimum)
    {
        // With unusable monitor data, the sizes pass through unchanged and the window sits at the
        // area's origin.
        if (scaling <= 0 || workingArea.Width <= 0 || workingArea.Height <= 0)
        {
            return new WindowFitResult(preferred, minimum, workingArea.Position);
        }

        // Work in device-independent units: that is what Window.Width/Height hold.
        double availableWidth = workingArea.Width / scaling;
        double availableHeight = workingArea.Height / scaling;

        // Softening the minimum keeps a large minimum from forcing the window past a small
        // monitor.
        double minimumWidth = Math.Min(minimum.Width, availableWidth);
        double minimumHeight = Math.Min(minimum.Height, availableHeight);

        // Cap the preferred size to the area, but never below the softened minimum.
        double width = Math.Min(
            preferred.Width,
            Math.Max(minimumWidth, availableWidth * Margin));
        double height = Math.Min(
            preferred.Height,
            Math.Max(minimumHeight, availableHeight * Margin));

        // Ceiling keeps the pixel box from being smaller than the window. Example: 1920x1080 at
        // scaling 1.5 gives 1280x720 units. Preferred 1400x900 with minimum 800x600 fits to
        // 1228.8x691.2, which is 1844x1037 pixels.
        int pixelWidth = (int)Math.Ceiling(width * scaling);
        int pixelHeight = (int)Math.Ceiling(height * scaling);

        // Halving the leftover space centres the window: (1920 - 1844) / 2 = 38. Max keeps the
        // top-left corner inside the area.
        int x = Math.Max(
            workingArea.X,
            workingArea.X + (workingArea.Width - pixelWidth) / 2);
        int y = Math.Max(
            workingArea.Y,
            workingArea.Y + (workingArea.Height - pixelHeight) / 2);

        return new WindowFitResult(
            new Size(width, height), new Size(minimumWidth, minimumHeight), new PixelPoint(x, y));
    }
}

public readonly record struct WindowFitResult(
    Size Size,
    Size Minimum,
    PixelPoint Position);
