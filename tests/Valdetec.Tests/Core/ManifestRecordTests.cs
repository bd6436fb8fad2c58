using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Manifest;

namespace Valdetec.Tests.Core;

/// <summary>Manifest.db rows: a file's id from its domain and path, and its MBFile record (a binary keyed archive).</summary>
public sealed class ManifestRecordTests
{
    private const string MbFileBase64 =
        "YnBsaXN0MDDUAQIDBAUGMTRZJGFyY2hpdmVyWCRvYmplY3RzVCR0b3BYJHZlcnNpb25fEA9OU0tleWVkQXJjaGl2ZXKmBwgiIyktVSRudWxs3QkKCwwNDg8QERITFBUWFxgZGhscHR4fICEaViRjbGFzc1VCaXJ0aF1FbmNyeXB0aW9uS2V5VUZsYWdzV0dyb3VwSURbSW5vZGVOdW1iZXJcTGFzdE1vZGlmaWVkXxAQTGFzdFN0YXR1c0NoYW5nZVRNb2RlXxAPUHJvdGVjdGlvbkNsYXNzXFJlbGF0aXZlUGF0aFRTaXplVlVzZXJJRIADEmS7WoCABBAAEQH1ECoSZVPxABJlU/FkEYGkEAOAAhEE0l8QEkxpYnJhcnkvU01TL3Ntcy5kYtIkJSYnWCRjbGFzc2VzWiRjbGFzc25hbWWiJyhWTUJGaWxlWE5TT2JqZWN00gkqKyxXTlMuZGF0YYAFTxAsBAAAALux8Ghf9ZHm+wNW19EAw5wxw8laVN1ZeBCKB6F7y2fdnmOm09Kfi0nSJCUuL6MvMChdTlNNdXRhYmxlRGF0YVZOU0RhdGHRMjNUcm9vdIABEgABhqAACAARABsAJAApADIARABLAFEAbABzAHkAhwCNAJUAoQCuAMEAxgDYAOUA6gDxAPMA+AD6APwA/wEBAQYBCwEOARABEgEVASoBLwE4AUMBRgFNAVYBWwFjAWUBlAGZAZ0BqwGyAbUBugG8AAAAAAAAAgEAAAAAAAAANQAAAAAAAAAAAAAAAAAAAcE=";

    [Fact]
    public void AFilesIdIsTheSha1OfItsDomainAndPath()
    {
        var id = FileId.FromPath("HomeDomain", "Library/SMS/sms.db");

        Assert.Equal("3d0d7e5fb2ce288813306e4d4636395e047a3d28", id.Hex);
        Assert.Equal(id, FileId.Parse(id.Hex));
        var malformed = Assert.Throws<BackupFormatException>(() => FileId.Parse("3D0D7E5FB2CE288813306E4D4636395E047A3D28"));
        Assert.Equal(BackupErrorCode.InvalidFileId, malformed.Code);
    }

    [Fact]
    public void TheFileRecordGivesSizeDatesProtectionAndWrappedKey()
    {
        var record = MbFileRecordReader.Read(Convert.FromBase64String(MbFileBase64));

        Assert.Equal(1234, record.Size);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), record.LastModified);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1690000000), record.Birth);
        Assert.Equal(3u, record.ProtectionClass);
        Assert.True(record.IsRegularFile);
        Assert.Equal("Library/SMS/sms.db", record.RelativePath);
        Assert.True(record.HasKey);
        Assert.Equal(Convert.FromBase64String(KeybagTests.ItemKeyBlobBase64), record.WrappedKey.ToArray());
    }

    [Fact]
    public void ARecordThatIsNotABinaryPlistIsReportedAsMalformed()
    {
        var error = Assert.Throws<BackupFormatException>(() => MbFileRecordReader.Read("bplist00 but cut short"u8.ToArray()));

        Assert.Equal(BackupErrorCode.ManifestRecordMalformed, error.Code);
    }

    [Fact]
    public void AnEncryptedBlobMustHoldTheSizePaddedToTheNextWholeBlock()
    {
        Assert.Equal(BlobHealth.Ok, BlobHealthRules.Classify(30, 32, encrypted: true, keyUsable: true));
        Assert.Equal(BlobHealth.Ok, BlobHealthRules.Classify(32, 48, encrypted: true, keyUsable: true));
        Assert.Equal(BlobHealth.SizeDrift, BlobHealthRules.Classify(32, 32, encrypted: true, keyUsable: true));
        Assert.Equal(BlobHealth.SizeMismatch, BlobHealthRules.Classify(30, 31, encrypted: true, keyUsable: true));
        Assert.Equal(BlobHealth.Missing, BlobHealthRules.Classify(30, null, encrypted: false, keyUsable: false));
    }
}
