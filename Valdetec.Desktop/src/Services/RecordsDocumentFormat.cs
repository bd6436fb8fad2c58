/*
 * The formats a records document can take: PDF, web page or plain text.
 */
namespace Valdetec.Desktop.Services;

public enum RecordsDocumentFormat
{
    Pdf,
    WebPage,
    Text,
}
