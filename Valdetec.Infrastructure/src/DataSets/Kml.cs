namespace Valdetec.Infrastructure.DataSets;

using System.Globalization;
using System.Text;

/// <summary>
/// Places as a map file: KML, which Google Earth opens and most other map apps import. Only plain
/// placemarks — the point is getting the coordinates out where something else can map them.
/// </summary>
internal static class Kml
{
    internal static async Task WriteAsync(
        string title,
        IEnumerable<(string? Name, string? Address, double? Latitude, double? Longitude)> places,
        Stream stream,
        CancellationToken cancellationToken)
    {
        StringBuilder document = new();
        document
            .Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n")
            .Append("<kml xmlns=\"http://www.opengis.net/kml/2.2\">\n<Document>\n")
            .Append("  <name>").Append(DataSetXml.Escape(title)).Append("</name>\n");
        // Places are written in the order given.
        foreach ((string? name, string? address, double? latitude, double? longitude) in places)
        {
            // A placemark needs both coordinates; a place missing either is left out.
            if (latitude is not { } lat || longitude is not { } lon)
                continue;
            document
                .Append("  <Placemark>\n    <name>").Append(DataSetXml.Escape(name ?? address ?? "Place")).Append("</name>\n");
            if (address is not null)
                document.Append("    <description>").Append(DataSetXml.Escape(address)).Append("</description>\n");
            // KML wants longitude first. Invariant culture keeps a dot separator; 2 gives "2.0"
            // and -0.123456789 gives "-0.12345679".
            document.Append("    <Point><coordinates>")
                .Append(lon.ToString("0.0#######", CultureInfo.InvariantCulture)).Append(',')
                .Append(lat.ToString("0.0#######", CultureInfo.InvariantCulture))
                .Append("</coordinates></Point>\n  </Placemark>\n");
        }
        document.Append("</Document>\n</kml>\n");
        // The whole document is built in memory and written once; the stream is neither flushed
        // nor closed here.
        await stream.WriteAsync(Encoding.UTF8.GetBytes(document.ToString()), cancellationToken).ConfigureAwait(false);
    }
}
