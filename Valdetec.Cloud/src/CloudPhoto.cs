using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valdetec.Cloud;

/// <summary>A photo or video in iCloud, as the dated folders present it.</summary>
internal sealed record CloudPhoto(
    string AssetName,
    string MasterName,
    DateTimeOffset? Taken,
    string FileName,
    long? Size,
    string Download,
    string Checksum,
    string Fingerprint,
    string FileType,
    bool IsDeleted = false,
    // For Live Photos: the video component that iCloud pairs with the still image, if any.
    long? VideoSize = null,
    string VideoDownload = null,
    string VideoChecksum = null)
{
    /// <summary>
    /// Only the download locator decides this; a video size or checksum without a locator still
    /// counts as no paired video.
    /// </summary>
    public bool HasPairedVideo => VideoDownload != null;
}
