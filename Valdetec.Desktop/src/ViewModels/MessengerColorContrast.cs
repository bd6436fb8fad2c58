/*
 * Scores colour pairs by the WCAG relative-luminance contrast ratio and nudges text, bubble or
 * opacity until the pair reaches 4.5:1. Every decision goes through Contrast, and Mix makes the
 * in-between colours that the Readable methods try one after another.
 */
using Avalonia.Media;

namespace Valdetec.Desktop.ViewModels;

internal static class MessengerColorContrast
{
    private const double MinimumTextContrast = 4.5;

    public static SolidColorBrush ForegroundOn(string background)
    {
        var color = Color.Parse(background);
        var darkContrast = Contrast(color, Colors.Black);
        var lightContrast = Contrast(color, Colors.White);
        return new SolidColorBrush(darkContrast >= lightContrast ? Colors.Black : Colors.White);
    }

    internal static Color ReadableOn(Color preferred, Color background, Color? alsoOn = null)
    {
        // A colour has to clear the threshold against both background and alsoOn, so it reads on
        // either surface.
        double Worst(Color candidate) => alsoOn is { } other
            ? Math.Min(Contrast(candidate, background), Contrast(candidate, other)) : Contrast(candidate, background);
        if (Worst(preferred) >= MinimumTextContrast) return preferred;

        // Heads toward whichever of black or white already does better, in 5% steps; step 20 is
        // the endpoint itself.
        var endpoint = Worst(Colors.Black) >= Worst(Colors.White) ? Colors.Black : Colors.White;
        for (var step = 1; step <= 20; step++)
        {
            var candidate = Mix(preferred, endpoint, step / 20d);
            if (Worst(candidate) >= MinimumTextContrast) return candidate;
        }
        return endpoint;
    }

    /// <summary>
    /// A bespoke bubble/text pair stays with whichever side won while keeping its own bubble shading.
    /// </summary>
    internal static (Color Bubble, Color Text) ReadablePair(Color bubble, Color text)
    {
        if (Contrast(text, bubble) >= MinimumTextContrast) return (bubble, text);

        // Text brighter than the bubble darkens the bubble, otherwise lightens it, in 2.5% steps
        // up to 25%; past that the bubble keeps its shade and the text becomes black or white.
        var endpoint = Luminance(text) >= Luminance(bubble) ? Colors.Black : Colors.White;
        for (var step = 1; step <= 10; step++)
        {
            var candidate = Mix(bubble, endpoint, step / 40d);
            if (Contrast(text, candidate) >= MinimumTextContrast) return (candidate, text);
        }
        return (bubble, Contrast(Colors.Black, bubble) >= Contrast(Colors.White, bubble) ? Colors.Black : Colors.White);
    }

    internal static double ReadableOpacity(Color text, Color background, double opacity)
    {
        // From 0.5 it tries 0.5, 0.54 … 0.98, then returns 1; an opacity of 1 or more returns 1 at
        // once.
        for (var step = 0; opacity + step * 0.04 < 1; step++)
        {
            var candidate = opacity + step * 0.04;
            if (Contrast(Mix(background, text, candidate), background) >= MinimumTextContrast) return candidate;
        }
        return 1;
    }

    internal static Color Mix(Color from, Color to, double amount) =>
        Color.FromRgb(Blend(from.R, to.R, amount), Blend(from.G, to.G, amount), Blend(from.B, to.B, amount));

    internal static double Contrast(Color first, Color second)
    {
        var brighter = Math.Max(Luminance(first), Luminance(second));
        var darker = Math.Min(Luminance(first), Luminance(second));
        // Runs from 1 for equal colours to 21 for black on white (1.05 / 0.05).
        return (brighter + 0.05) / (darker + 0.05);
    }

    private static byte Blend(byte from, byte to, double amount) =>
        (byte)Math.Round(from + (to - from) * amount);

    private static double Luminance(Color color) =>
        0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);

    private static double Linear(byte channel)
    {
        var value = channel / 255d;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
