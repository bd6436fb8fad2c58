/*
 * The two paper sizes a PDF can be set to.
 */
namespace Valdetec.Desktop.Services;

public enum PdfPaperSize
{
    A4,
    Letter,
}
