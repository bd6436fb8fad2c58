using System.Globalization;
using System.Runtime.InteropServices;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.ViewModels;
using Serilog;
using SkiaSharp;

namespace Valdetec.Desktop.Services;

/// <summary>Paper geometry for the PDF exports and the regional default.</summary>
/// <remarks>
/// Only A4 and Letter: the two sizes regions actually standardize on.
/// </remarks>
public static class PdfPaper
{
    /// <summary>LOCALE_IPAPERSIZE, the user's preferred paper size as a <c>DMPAPER</c> constant.</summary>
    private const uint LocalePaperSize = 0x100A;

    /// <summary>
    /// Lookups ignore case, so "us" matches.
    /// </summary>
    private static readonly HashSet<string> LetterRegions = new(
    [
        "US", // United States
        "CA", // Canada
        "MX", // Mexico
        "PH", // Philippines
        "CL", // Chile
        "CO", // Colombia
        "VE", // Venezuela
        "CR", // Costa Rica
        "GT", // Guatemala
        "DO", // Dominican Republic
        "PA", // Panama
        "SV", // El Salvador
        "NI", // Nicaragua
        "PR", // Puerto Rico
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Where kernel32 does not exist, the call throws DllNotFoundException, which RegionDefault
    /// catches.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    private static extern int GetLocaleInfoEx(
        string? localeName, uint type,
        [Out] char[] data, int length);

    /// <summary>Physical paper, portrait, in PDF points (1/72").</summary>
    public static (float Width, float Height) Points(PdfPaperSize size) => size switch
    {
        PdfPaperSize.Letter => (8.5f * 72, 11f * 72),
        _ => (595f, 842f),
    };

    /// <summary>
    /// Every size other than Letter is labelled A4, matching Points.
    /// </summary>
    public static string Label(PdfPaperSize size) => size switch
    {
        PdfPaperSize.Letter => "Letter",
        _ => "A4",
    };

    /// <summary>
    /// A4 wherever the user has not said otherwise. Asked in this order:
    /// <list type="number">
    /// <item>
    /// Windows' own regional paper-size setting, read with no prompt.
    /// </item>
    /// <item>
    /// The current region, for a machine that cannot answer.
    /// </item>
    /// </list>
    /// </summary>
    public static PdfPaperSize RegionDefault()
    {
        try
        {
            // A machine without GetLocaleInfoEx falls through to the region on purpose:
            // this is a default, and it should not throw out of PDF export.
            var buffer = new char[8];
            // The count includes the terminating null. Zero means the call failed, and more than 1
            // means at least one digit came back.
            var count = GetLocaleInfoEx(null, LocalePaperSize, buffer, buffer.Length);
            if (count > 1 && int.TryParse(
                    buffer.AsSpan(0, count - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                // A reply that does not parse falls through to the region below.
                return ForWindowsValue(value);
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        // The region follows the current culture.
        return ForRegion(RegionInfo.CurrentRegion.TwoLetterISORegionName);
    }

    /// <summary>Letter (1) and Legal (5) map to Letter; every other size Windows knows
    /// lands on A4.</summary>
    internal static PdfPaperSize ForWindowsValue(int value)
        => value is 1 or 5 ? PdfPaperSize.Letter : PdfPaperSize.A4;

    /// <summary>
    /// An unlisted or unknown region code gets A4.
    /// </summary>
    internal static PdfPaperSize ForRegion(string twoLetterRegion)
        => LetterRegions.Contains(twoLetterRegion) ? PdfPaperSize.Letter : PdfPaperSize.A4;
}
