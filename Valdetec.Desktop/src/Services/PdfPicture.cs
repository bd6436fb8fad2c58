namespace Valdetec.Desktop.Services;

/// <summary>An image for a PDF export, with its placed size.</summary>
internal sealed record PdfPicture(string Path, float Width, float Height);
