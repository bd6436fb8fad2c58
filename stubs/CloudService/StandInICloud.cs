// Stand-in for Apple's iCloud web service, for tests (see README.md): an HttpMessageHandler that
// answers, in process, the requests Valdetec's iCloud Photos code makes (sign-in check, indexing
// state, count, library pages, record lookups, file downloads) from a small library the test gives
// it. No request leaves the process.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Valdetec.Stubs.CloudService;

/// <summary>One photo of the stand-in library: its asset name, file name, when it was taken and its bytes.</summary>
public sealed record StandInPhoto(string Name, string FileName, DateTimeOffset Taken, byte[] Bytes);

public sealed class StandInICloud(IReadOnlyList<StandInPhoto> photos) : HttpMessageHandler
{
    /// <summary>Where the sign-in check says the photo library is.</summary>
    public const string PhotoService = "https://p01-ckdatabasews.icloud.com:443";

    private const string Content = "https://cvws.icloud-content.com/B/";
    private static readonly byte[] Salt = "com.apple.XattrObjectSalt\0com.apple.DataObjectSalt\0"u8.ToArray();

    private int _downloads;

    /// <summary>How many file downloads were answered.</summary>
    public int Downloads => _downloads;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var address = request.RequestUri!;
        if (request.Method == HttpMethod.Get && address.AbsoluteUri.StartsWith(Content, StringComparison.Ordinal))
            return Download(address, request.Headers.Range);

        // Everything but a download needs the signed-in session.
        if (!request.Headers.TryGetValues("Cookie", out var cookies) || !cookies.Any(cookie => cookie.Contains("X-APPLE-WEBAUTH-TOKEN=", StringComparison.Ordinal)))
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);

        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
        var path = address.AbsolutePath;
        JsonNode? answer =
            path == "/setup/ws/1/validate" ? new JsonObject
            {
                ["dsInfo"] = new JsonObject { ["dsid"] = "1000" },
                ["webservices"] = new JsonObject { ["ckdatabasews"] = new JsonObject { ["url"] = PhotoService } },
            }
            : path.EndsWith("/zones/list", StringComparison.Ordinal) ? new JsonObject
            {
                ["zones"] = new JsonArray(new JsonObject { ["zoneID"] = new JsonObject { ["zoneName"] = "PrimarySync" } }),
            }
            : path.EndsWith("/internal/records/query/batch", StringComparison.Ordinal) ? new JsonObject
            {
                ["batch"] = new JsonArray(new JsonObject
                {
                    ["records"] = new JsonArray(new JsonObject { ["fields"] = new JsonObject { ["itemCount"] = new JsonObject { ["value"] = photos.Count } } }),
                }),
            }
            : path.EndsWith("/records/query", StringComparison.Ordinal) ? Query(body!)
            : path.EndsWith("/records/lookup", StringComparison.Ordinal) ? Lookup(body!)
            : null;
        return answer is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToJsonString(), Encoding.UTF8, "application/json") };
    }

    private JsonNode Query(JsonNode body)
    {
        var query = body["query"]!;
        if ((string?)query["recordType"] == "CheckIndexingState")
        {
            return new JsonObject
            {
                ["records"] = new JsonArray(new JsonObject { ["fields"] = new JsonObject { ["state"] = new JsonObject { ["value"] = "FINISHED" } } }),
            };
        }

        // A page: from the start rank, as many photos as half the results asked, each as its asset and its master.
        var start = (int)query["filterBy"]![0]!["fieldValue"]!["value"]!;
        var count = (int)body["resultsLimit"]! / 2;
        var records = new JsonArray();
        foreach (var photo in photos.Skip(start).Take(count))
        {
            records.Add(Asset(photo));
            records.Add(Master(photo));
        }
        return new JsonObject { ["records"] = records };
    }

    private JsonNode Lookup(JsonNode body)
    {
        var records = new JsonArray();
        foreach (var name in body["records"]!.AsArray().Select(record => (string)record!["recordName"]!))
        {
            records.Add(photos.FirstOrDefault(photo => photo.Name == name) is { } asset ? Asset(asset)
                : photos.FirstOrDefault(photo => MasterName(photo) == name) is { } master ? Master(master)
                : new JsonObject { ["recordName"] = name, ["serverErrorCode"] = "NOT_FOUND" });
        }
        return new JsonObject { ["records"] = records };
    }

    private HttpResponseMessage Download(Uri address, RangeHeaderValue? range)
    {
        var photo = photos.FirstOrDefault(photo => address.AbsolutePath == "/B/" + MasterName(photo) + "/original");
        if (photo is null)
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        Interlocked.Increment(ref _downloads);
        var from = (int)(range?.Ranges.First().From ?? 0);
        return new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(photo.Bytes[from..]),
        };
    }

    private static string MasterName(StandInPhoto photo) => "M-" + photo.Name;

    private static JsonObject Asset(StandInPhoto photo) => new()
    {
        ["recordName"] = photo.Name,
        ["recordType"] = "CPLAsset",
        ["fields"] = new JsonObject
        {
            ["masterRef"] = new JsonObject { ["value"] = new JsonObject { ["recordName"] = MasterName(photo) } },
            ["assetDate"] = new JsonObject { ["value"] = photo.Taken.ToUnixTimeMilliseconds() },
        },
    };

    private static JsonObject Master(StandInPhoto photo) => new()
    {
        ["recordName"] = MasterName(photo),
        ["recordType"] = "CPLMaster",
        ["fields"] = new JsonObject
        {
            ["filenameEnc"] = new JsonObject { ["value"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(photo.FileName)), ["type"] = "ENCRYPTED_BYTES" },
            ["resOriginalRes"] = new JsonObject
            {
                ["value"] = new JsonObject
                {
                    ["size"] = photo.Bytes.Length,
                    ["downloadURL"] = Content + MasterName(photo) + "/${f}",
                    ["fileChecksum"] = Checksum(photo.Bytes),
                },
            },
            ["resOriginalFileType"] = new JsonObject { ["value"] = "public.jpeg" },
        },
    };

    /// <summary>The one-piece form of a file's checksum: tag byte 1, then the SHA-1 of the salt and the bytes.</summary>
    private static string Checksum(byte[] bytes) => Convert.ToBase64String([1, .. SHA1.HashData([.. Salt, .. bytes])]);
}
