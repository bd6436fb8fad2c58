/*
 * Output forms for a messenger export: folder, zip, HTML, PDF or spreadsheet.
 */
namespace Valdetec.Desktop.ViewModels;

public enum MessengerExportPackage
{
    PortableFolder,
    Zip,
    SingleFileHtml,
    Pdf,
    Spreadsheet,
}
