using System.Net;
using Valdetec.Cloud;
using Valdetec.Stubs.CloudService;

namespace Valdetec.Tests.Cloud;

public sealed class CloudFetchTests : IDisposable
{
    private static readonly StandInPhoto[] Library =
    [
        new("A-0001", "IMG_0001.JPG", new DateTimeOffset(2024, 5, 4, 10, 0, 0, TimeSpan.Zero), [.. Enumerable.Range(0, 3000).Select(i => (byte)i)]),
        new("A-0002", "IMG_0002.JPG", new DateTimeOffset(2024, 6, 1, 9, 30, 0, TimeSpan.Zero), [.. Enumerable.Range(0, 5000).Select(i => (byte)(i * 7))]),
    ];

    private readonly string _folder = Directory.CreateTempSubdirectory("valdetec-cloud-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TheLedgerCountsOnlyARecordedFileStillInTheFolderWithItsLength()
    {
        File.WriteAllBytes(Path.Combine(_folder, "a.jpg"), [1, 2, 3]);
        var ledger = FetchLedger.Load(_folder);
        ledger.Add("item-a", "a.jpg", 3, "sum", null);
        ledger.Add("item-out", "../a.jpg", 3, "sum", null);
        File.AppendAllText(Path.Combine(_folder, FetchLedger.FileName), "{\"item\":\"torn\",\"fi");

        var read = FetchLedger.Load(_folder);
        Assert.Equal(2, read.Count);
        Assert.Equal("a.jpg", read.PathOf("item-a"));
        // A path that leaves the folder does not count, whatever is there.
        Assert.Null(read.Locate("item-out"));

        File.WriteAllBytes(Path.Combine(_folder, "a.jpg"), [1, 2, 3, 4]);
        Assert.Null(read.Locate("item-a"));
    }

    [Fact]
    public async Task TwoOriginalsAreFetchedAndASecondRunFetchesNothingNew()
    {
        using var cloud = new StandInICloud(Library);

        var first = await FetchLibraryAsync(cloud);
        Assert.Equal((2, 0, true), (first.Saved, first.Failed, first.WentThroughAll));
        Assert.Equal(Library[0].Bytes, File.ReadAllBytes(Path.Combine(_folder, "2024", "05", "IMG_0001.JPG")));
        Assert.Equal(Library[1].Bytes, File.ReadAllBytes(Path.Combine(_folder, "2024", "06", "IMG_0002.JPG")));
        Assert.Equal(2, FetchLedger.Load(_folder).Originals);

        var second = await FetchLibraryAsync(cloud);
        Assert.Equal((0, 2), (second.Saved, second.AlreadyThere));
        Assert.Equal(2, cloud.Downloads);
    }

    [Fact]
    public async Task NamesAskedForAreFetchedAndOnesICloudLacksAreReportedSo()
    {
        using var cloud = new StandInICloud(Library);
        using var client = Client(cloud, signedIn: true);
        var (library, _) = await CloudPhotoLibrary.OpenAsync(client, CancellationToken.None);

        var result = await new CloudFetcher(client, library!, new FetchOptions(_folder)).FetchAsync(
            [new FetchRequest("A-0002", "IMG_0002.JPG", null), new FetchRequest("A-9999", "IMG_9999.JPG", null)],
            new Progress<FetchProgress>(), CancellationToken.None);

        Assert.Equal(FetchOutcome.Saved, result.Files.Single(file => file.ItemName == "A-0002").Outcome);
        Assert.Equal(FetchOutcome.NotInCloud, result.Files.Single(file => file.ItemName == "A-9999").Outcome);
    }

    [Fact]
    public async Task ASessionICloudDoesNotAcceptOpensNoLibrary()
    {
        using var cloud = new StandInICloud(Library);
        using var client = Client(cloud, signedIn: false);

        var (library, failure) = await CloudPhotoLibrary.OpenAsync(client, CancellationToken.None);

        Assert.Null(library);
        Assert.Equal(CloudProblem.SessionNotAccepted, failure!.Problem);
    }

    private async Task<FetchResult> FetchLibraryAsync(StandInICloud cloud)
    {
        using var client = Client(cloud, signedIn: true);
        var (library, failure) = await CloudPhotoLibrary.OpenAsync(client, CancellationToken.None);
        Assert.Null(failure);
        return await new CloudFetcher(client, library!, new FetchOptions(_folder)).FetchLibraryAsync(
            new Progress<FetchProgress>(), CancellationToken.None);
    }

    private static CloudClient Client(HttpMessageHandler cloud, bool signedIn) => new(
        cloud,
        new CloudCookies(signedIn ? [new Cookie(CloudCookies.SignedInName, "session", "/", ".icloud.com")] : []),
        "Valdetec tests",
        TimeSpan.Zero,
        null);
}
