/*
 * Builds the requests a cloud photo library's database service expects and reads its JSON replies
 * into plain values. ValidateAsync and Account work statically on the validation reply. They yield
 * the account id and library URL of the kind the constructor takes. An instance then posts zone,
 * indexing-state, count, page and lookup requests through the shared CloudClient, all aimed at the
 * PrimarySync zone and all carrying one query string built in the constructor. The static readers
 * walk reply bodies with At, Text and Number and return null, zero or empty collections instead of
 * throwing when a field is missing or misshapen. Photos joins asset rows to master rows by name.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Valdetec.Cloud;

// Asks-only understanding of the library's answers: which flags the account shape shows,
// which durable handles a page names, and how to phrase a download.
internal sealed class CloudLibrary
{
    /// <summary>
    /// Zone() puts this name into every request body's zoneID.
    /// </summary>
    public const string PrimaryZone = "PrimarySync";
    /// <summary>
    /// PageQuery asks for records of this type. CountType is a different name: it is the index
    /// count id that CountAsync filters on.
    /// </summary>
    public const string ListType = "CPLAssetAndMasterByAssetDateWithoutHiddenOrDeleted";
    public const string CountType = "CPLAssetByAssetDateWithoutHiddenOrDeleted";

    private const string ValidateAddress = "https://setup.icloud.com/setup/ws/1/validate";
    /// <summary>
    /// Sent on the validation call and, through _query, on every library request.
    /// </summary>
    private const string ClientBuild = "clientBuildNumber=2522Project44&clientMasteringNumber=2522B2";

    // The fields one library item needs.
    public static readonly IReadOnlyList<string> ItemKeys =
        ["recordName", "recordType", "masterRef", "assetDate", "addedDate",
         "isDeleted", "isHidden", "adjustmentType"];

    /// <summary>
    /// Covers every master field Photos reads: the file name, the original's resource, fingerprint
    /// and file type, and the paired video resource. A caller can pass these as desiredKeys to
    /// LookupAsync.
    /// </summary>
    public static readonly IReadOnlyList<string> OriginalKeys =
        ["recordName", "recordType", "filenameEnc", "itemType", "resOriginalRes",
         "resOriginalFingerprint", "resOriginalFileType", "resOriginalVidComplRes"];

    /// <summary>
    /// Each rendition is combined with every entry of RenditionParts, so "resOriginal" plus "Res"
    /// gives "resOriginalRes", the key Photos reads.
    /// </summary>
    private static readonly string[] Renditions =
        ["resJPEGFull", "resJPEGLarge", "resJPEGMed", "resJPEGThumb", "resVidFull",
         "resVidMed", "resVidSmall", "resSidecar", "resOriginal", "resOriginalAlt",
         "resOriginalVidCompl"];

    /// <summary>
    /// 11 renditions times these 5 parts give 55 keys per page query.
    /// </summary>
    private static readonly string[] RenditionParts = ["Width", "Height", "FileType", "Fingerprint", "Res"];

    private static readonly string[] OtherKeys =
        ["itemType", "dataClassType", "filenameEnc", "originalOrientation", "isDeleted",
         "isExpunged", "dateExpunged", "remappedRef", "recordName", "recordType",
         "recordChangeTag", "masterRef", "adjustmentRenderType", "assetDate", "addedDate",
         "isFavorite", "isHidden", "orientation", "duration", "assetSubtype",
         "assetSubtypeV2", "assetHDRType", "burstFlags", "burstFlagsExt", "burstId",
         "adjustmentType", "timeZoneOffset", "vidComplDurValue", "vidComplDurScale",
         "vidComplDispValue", "vidComplDispScale", "vidComplVisibilityState",
         "customRenderedValue", "containerId", "itemId", "position", "isKeyAsset"];

    /// <summary>
    /// Matched as case-insensitive substrings of a key, not as whole keys, so any key containing
    /// one of them qualifies.
    /// </summary>
    private static readonly string[] FlagWords = ["pcs", "icdp", "hsa", "webaccess", "protect", "adp"];

    private readonly CloudClient _client;
    /// <summary>
    /// Scheme and authority of the library URL plus the fixed private database path. Address
    /// appends a relative path to it.
    /// </summary>
    private readonly string _service;
    /// <summary>
    /// Built once and appended unchanged to every library request address.
    /// </summary>
    private readonly string _query;

    public CloudLibrary(CloudClient client, Uri photoService, string accountId, string clientId)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(photoService);
        _client = client;
        // GetLeftPart keeps only scheme, host and any non-default port, so a path or query in the
        // given URL is dropped.
        _service = photoService.GetLeftPart(UriPartial.Authority) + "/database/1/com.apple.photos.cloud/production/private";
        // Both ids are percent-escaped. A null clientId or accountId throws here, because
        // EscapeDataString rejects null.
        _query = ClientBuild
            + "&clientId=" + Uri.EscapeDataString(clientId)
            + "&dsid=" + Uri.EscapeDataString(accountId)
            + "&remapEnums=true&getCurrentSyncToken=true";
    }

    public static Task<CloudAnswer> ValidateAsync(
        CloudClient client, string clientId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Same client build and escaped clientId as library requests, but without dsid, which is
        // not known before validation.
        var address = new Uri(ValidateAddress + "?" + ClientBuild + "&clientId=" + Uri.EscapeDataString(clientId));
        // The body is the four-character JSON literal null, not an empty string.
        return client.PostAsync(address, "null", cancellationToken);
    }

    // The account shape validation names. Flags, the account id and the library URL only; the
    // rest of the answer is parsed past, never stored.
    public static CloudAccount Account(JsonNode body)
    {
        // If the body is not a JSON object, these defaults are returned unchanged: no id, no URL,
        // no flags.
        var flags = new List<string>();
        string? accountId = null;
        Uri? photoService = null;
        if (body is JsonObject envelope)
        {
            // Top-level flags carry no prefix, while dsInfo flags get "dsInfo.", so the same key
            // at both levels stays distinct.
            CollectFlags(envelope, string.Empty, flags);
            if (envelope["dsInfo"] is JsonObject dsInfo)
            {
                CollectFlags(dsInfo, "dsInfo.", flags);
                // The dsid may be a non-empty string or a number; a number is rendered with
                // invariant digits. An empty string falls through to the numeric attempt.
                accountId = Text(dsInfo["dsid"]) ?? Number(dsInfo["dsid"])?.ToString(CultureInfo.InvariantCulture);
            }

            // At yields null if any step of the path is missing. A relative or malformed URL is
            // rejected and leaves photoService null.
            var address = Text(At(envelope, "webservices", "ckdatabasews", "url"));
            if (address is not null && Uri.TryCreate(address, UriKind.Absolute, out var parsed))
            {
                photoService = parsed;
            }
        }

        // An ordinal sort makes the flag order independent of the reply's property order.
        flags.Sort(StringComparer.Ordinal);
        return new CloudAccount(accountId, photoService, flags);
    }

    public Task<CloudAnswer> ZonesAsync(CancellationToken cancellationToken) =>
        _client.PostAsync(Address("zones/list"), "{}", cancellationToken);

    public Task<CloudAnswer> IndexingStateAsync(CancellationToken cancellationToken)
    {
        // IndexingState reads the state field of the first record this query returns.
        var body = new JsonObject
        {
            ["query"] = new JsonObject { ["recordType"] = "CheckIndexingState" },
            ["zoneID"] = Zone(),
        };
        return _client.PostAsync(Address("records/query"), body.ToJsonString(), cancellationToken);
    }

    public Task<CloudAnswer> CountAsync(CancellationToken cancellationToken)
    {
        // A batch of one query. resultsLimit is 1 because Count reads only the first record of the
        // first batch entry.
        var body = new JsonObject
        {
            ["batch"] = new JsonArray(new JsonObject
            {
                ["resultsLimit"] = 1,
                ["query"] = new JsonObject
                {
                    ["filterBy"] = new JsonObject
                    {
                        ["fieldName"] = "indexCountID",
                        ["fieldValue"] = new JsonObject { ["type"] = "STRING_LIST", ["value"] = new JsonArray(CountType) },
                        ["comparator"] = "IN",
                    },
                    ["recordType"] = "HyperionIndexCountLookup",
                },
                ["zoneWide"] = true,
                ["zoneID"] = Zone(),
            }),
        };
        return _client.PostAsync(Address("internal/records/query/batch"), body.ToJsonString(), cancellationToken);
    }

    /// <summary>
    /// offset becomes the startRank filter and pageSize is doubled into resultsLimit by PageQuery.
    /// </summary>
    public Task<CloudAnswer> PageAsync(int offset, int pageSize, CancellationToken cancellationToken) =>
        _client.PostAsync(Address("records/query"), PageQuery(offset, pageSize), cancellationToken);

    // Bulk-resolve records by name, asking only for the keys the caller names.
    public Task<CloudAnswer> LookupAsync(
        IEnumerable<string> names, CancellationToken cancellationToken, IReadOnlyList<string>? desiredKeys = null)
    {
        // Names are enumerated once. An empty sequence still posts a request with an empty records
        // array.
        var records = new JsonArray();
        foreach (var name in names)
        {
            records.Add(new JsonObject { ["recordName"] = name });
        }
        var body = new JsonObject { ["records"] = records, ["zoneID"] = Zone() };
        // A null or empty list omits desiredKeys from the body entirely rather than sending an
        // empty array.
        if (desiredKeys is not null && desiredKeys.Count > 0)
        {
            var keys = new JsonArray();
            foreach (var key in desiredKeys)
            {
                keys.Add(key);
            }
            body["desiredKeys"] = keys;
        }
        return _client.PostAsync(Address("records/lookup"), body.ToJsonString(), cancellationToken);
    }

    // Every rendition's fields and the record keys are asked on each page, so no page needs a
    // second read to list the pile.
    public static string PageQuery(int offset, int pageSize)
    {
        // Built fresh on each call: 55 rendition keys first, then the 37 OtherKeys, 92 in total.
        var keys = new JsonArray();
        foreach (var rendition in Renditions)
        {
            foreach (var part in RenditionParts)
            {
                keys.Add(rendition + part);
            }
        }
        foreach (var key in OtherKeys)
        {
            keys.Add(key);
        }

        // The filter pins startRank to offset in ascending order. For example, offset 200 with
        // pageSize 100 asks for rows starting at rank 200 with a resultsLimit of 200.
        var query = new JsonObject
        {
            ["query"] = new JsonObject
            {
                ["filterBy"] = new JsonArray(
                    new JsonObject
                    {
                        ["fieldName"] = "startRank",
                        ["fieldValue"] = new JsonObject { ["type"] = "INT64", ["value"] = offset },
                        ["comparator"] = "EQUALS",
                    },
                    new JsonObject
                    {
                        ["fieldName"] = "direction",
                        ["fieldValue"] = new JsonObject { ["type"] = "STRING", ["value"] = "ASCENDING" },
                        ["comparator"] = "EQUALS",
                    }),
                ["recordType"] = ListType,
            },
            // Two rows ride each position — the asset and its master.
            ["resultsLimit"] = pageSize * 2,
            ["desiredKeys"] = keys,
            ["zoneID"] = Zone(),
        };
        return query.ToJsonString();
    }

    // The filtered count the index keeps per list type.
    public static long? Count(JsonNode body) =>
        Number(At((At(body, "batch") as JsonArray)?.FirstOrDefault(), "records") is JsonArray { Count: > 0 } records
            ? At(records[0], "fields", "itemCount", "value")
            : null);

    // The library's own verdict on whether its records can be read at all.
    public static string? IndexingState(JsonNode body) =>
        Text(At((At(body, "records") as JsonArray)?.FirstOrDefault(), "fields", "state", "value"));

    // Names of non-deleted zones.
    public static IReadOnlyList<string> Zones(JsonNode body)
    {
        var zones = new List<string>();
        // A reply without a zones array gives an empty list.
        foreach (var record in At(body, "zones") as JsonArray ?? [])
        {
            // Only a JSON boolean true skips a zone. A missing, numeric or string deleted value
            // keeps it.
            if (At(record, "deleted") is JsonValue deleted && deleted.TryGetValue<bool>(out var gone) && gone)
            {
                continue;
            }
            // Zones without a non-empty zoneName are dropped; duplicate names are kept in reply
            // order.
            var name = Text(At(record, "zoneID", "zoneName"));
            if (name is not null)
            {
                zones.Add(name);
            }
        }
        return zones;
    }

    // Paired asset+master rows into photos. The asset row carries the state and the timestamp;
    // the master row carries the file name, the original and the live video. An asset row whose
    // master is missing, or that has no name, is skipped, never guessed.
    public static IReadOnlyList<CloudPhoto> Photos(JsonNode body)
    {
        // Masters are keyed by record name, and a repeated name keeps the last row. Asset rows
        // keep reply order, which becomes the output order.
        var items = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var others = new List<JsonObject>();
        foreach (var record in At(body, "records") as JsonArray ?? [])
        {
            // Rows that are not objects or lack a non-empty recordName are skipped, as are record
            // types other than these two.
            if (record is not JsonObject row || Text(row["recordName"]) is not { } name)
            {
                continue;
            }
            switch (Text(row["recordType"]))
            {
                case "CPLMaster":
                    items[name] = row;
                    break;
                case "CPLAsset":
                    others.Add(row);
                    break;
            }
        }

        var photos = new List<CloudPhoto>(others.Count);
        foreach (var other in others)
        {
            // The join key is the asset's masterRef.value.recordName, which must name a master row
            // in the same reply.
            if (Text(At(other, "fields", "masterRef", "value", "recordName")) is not { } remote
                || !items.TryGetValue(remote, out var item)
                || Text(other["recordName"]) is not { } locator)
            {
                continue;
            }
            // A master without fields still yields a photo, because At passes null through and
            // each derived value becomes null.
            var itemFields = item["fields"];
            var original = At(itemFields, "resOriginalRes", "value");
            var video = At(itemFields, "resOriginalVidComplRes", "value");
            // The photo counts as deleted if any one source says so: the asset's top-level
            // deleted, its isDeleted field, or the master's top-level deleted. A boolean true or
            // any non-zero integer counts.
            var trashed = IsTrue(other["deleted"])
                || IsTrue(At(other, "fields", "isDeleted", "value"))
                || IsTrue(item["deleted"]);
            photos.Add(new CloudPhoto(
                AssetName: locator,
                MasterName: remote,
                Taken: Moment(At(other, "fields", "assetDate", "value")),
                FileName: FileName(At(itemFields, "filenameEnc")),
                Size: Number(At(original, "size")),
                Download: Text(At(original, "downloadURL")),
                Checksum: Text(At(original, "fileChecksum")),
                Fingerprint: Text(At(itemFields, "resOriginalFingerprint", "value")),
                FileType: Text(At(itemFields, "resOriginalFileType", "value")),
                IsDeleted: trashed,
                VideoSize: Number(At(video, "size")),
                VideoDownload: Text(At(video, "downloadURL")),
                VideoChecksum: Text(At(video, "fileChecksum"))));
        }
        return photos;
    }

    // Names of the records the reply answers with a server error instead of a record.
    public static IReadOnlyList<string> NotFound(JsonNode body)
    {
        // Rows are listed in reply order, and a name appears once per failing row.
        var names = new List<string>();
        foreach (var record in At(body, "records") as JsonArray ?? [])
        {
            // Any present serverErrorCode value counts, but a JSON null does not, since it reads
            // back as a null node.
            if (At(record, "serverErrorCode") is not null && Text(At(record, "recordName")) is { } name)
            {
                names.Add(name);
            }
        }
        return names;
    }

    // One reply's records of one type, keyed by name, for the bulk lookups.
    public static IReadOnlyDictionary<string, JsonObject> Records(JsonNode body, string recordType)
    {
        // A repeated name keeps the last matching row.
        var records = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var record in At(body, "records") as JsonArray ?? [])
        {
            if (record is JsonObject row && Text(row["recordType"]) == recordType && Text(row["recordName"]) is { } name)
            {
                records[name] = row;
            }
        }
        return records;
    }

    // Item and original rows as one record set, so either side may arrive without the other.
    public static IReadOnlyList<CloudPhoto> Photos(IEnumerable<JsonObject> items, IEnumerable<JsonObject> originals)
    {
        // Items come before originals. DeepClone is required because a JsonNode can have only one
        // parent, and the rows still belong to their original arrays.
        var records = new JsonArray();
        foreach (var row in items.Concat(originals))
        {
            records.Add(row.DeepClone());
        }
        // The rows are wrapped under "records" so the reply-based Photos applies its usual pairing
        // and skipping.
        return Photos(new JsonObject { ["records"] = records });
    }

    // The master names a reply's asset rows point at, for locator-based lookups.
    public static IReadOnlyList<string> MasterNames(JsonNode body)
    {
        // Duplicates are kept and order follows the reply, so two assets sharing a master yield
        // its name twice.
        var names = new List<string>();
        foreach (var record in At(body, "records") as JsonArray ?? [])
        {
            if (Text(At(record, "recordType")) != "CPLAsset"
                || Text(At(record, "fields", "masterRef", "value", "recordName")) is not { } name)
            {
                continue;
            }
            names.Add(name);
        }
        return names;
    }

    // Records of the asked type that came back, and per-record misses.
    public static (int Found, int Missing) LookupOutcome(JsonNode body, string recordType)
    {
        var found = 0;
        var missing = 0;
        foreach (var record in At(body, "records") as JsonArray ?? [])
        {
            // The type test comes first, so a row of the asked type counts as found even if it
            // also carries serverErrorCode. Rows of other types without an error count as neither.
            if (Text(At(record, "recordType")) == recordType)
            {
                found++;
            }
            else if (At(record, "serverErrorCode") is not null)
            {
                missing++;
            }
        }
        return (found, missing);
    }

    // Rows that carry a master with a downloadable original: the item genuinely has the bytes.
    public static int OriginalsWithDownload(JsonNode body)
    {
        var offered = 0;
        foreach (var record in At(body, "records") as JsonArray ?? [])
        {
            // Only masters whose original has a non-empty downloadURL count; other masters and all
            // asset rows are ignored.
            if (Text(At(record, "recordType")) == "CPLMaster"
                && Text(At(record, "fields", "resOriginalRes", "value", "downloadURL")) is not null)
            {
                offered++;
            }
        }
        return offered;
    }

    // The original's download address, with its file-name placeholder filled in.
    public static Uri? DownloadAddress(CloudPhoto photo)
    {
        ArgumentNullException.ThrowIfNull(photo);
        // Null and empty templates both give null instead of a URI.
        if (string.IsNullOrEmpty(photo.Download))
        {
            return null;
        }
        // Every "${f}" occurrence is replaced, and a template without one is used as is. A result
        // that is not an absolute URI gives null.
        return Uri.TryCreate(photo.Download.Replace("${f}", "original", StringComparison.Ordinal), UriKind.Absolute, out var address)
            ? address
            : null;
    }

    // The video half of a Live Photo, named by the same asset version.
    public static Uri? VideoAddress(CloudPhoto photo)
    {
        ArgumentNullException.ThrowIfNull(photo);
        if (string.IsNullOrEmpty(photo.VideoDownload))
        {
            return null;
        }
        // Same steps as DownloadAddress, but the placeholder becomes "video".
        return Uri.TryCreate(photo.VideoDownload.Replace("${f}", "video", StringComparison.Ordinal), UriKind.Absolute, out var address)
            ? address
            : null;
    }

    // The wire type says whether `value` is the name itself or the base64 of its UTF-8 bytes.
    private static string? FileName(JsonNode? field)
    {
        // A missing or empty value gives null whatever the declared type.
        if (Text(At(field, "value")) is not { } value)
        {
            return null;
        }
        // Any other type, including none, returns the value as the name.
        if (Text(At(field, "type")) != "ENCRYPTED_BYTES")
        {
            return value;
        }
        // Base64 never decodes to more bytes than it has characters, so the buffer is large
        // enough. The conversion fails only on invalid base64, which gives null; used holds the
        // real byte count.
        var bytes = new byte[value.Length];
        return Convert.TryFromBase64String(value, bytes, out var used) ? Encoding.UTF8.GetString(bytes, 0, used) : null;
    }

    // The library's timestamps are epoch milliseconds; outside the representable range they are
    // ignored, never allowed to throw or to store nonsense as fact.
    private static DateTimeOffset? Moment(JsonNode? value)
    {
        var millis = Number(value);
        // Both bounds sit inside the range FromUnixTimeMilliseconds accepts, so this call cannot
        // throw. Non-numeric values arrive as null and also give null.
        return millis is >= -62_000_000_000_000 and <= 250_000_000_000_000
            ? DateTimeOffset.FromUnixTimeMilliseconds(millis.Value)
            : null;
    }

    private static void CollectFlags(JsonObject from, string prefix, List<string> flags)
    {
        foreach (var pair in from)
        {
            // Only direct scalar members are checked; nested objects and arrays are skipped.
            if (pair.Value is not JsonValue value || !Array.Exists(FlagWords, word => pair.Key.Contains(word, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // Booleans become "yes" or "no". Integers from 0 to 99 keep their digits, so a dsInfo
            // key containing "adp" with value 3 becomes "dsInfo.<key>=3". Strings, fractions and
            // larger numbers are dropped.
            if (value.TryGetValue<bool>(out var on))
            {
                flags.Add(prefix + pair.Key + "=" + (on ? "yes" : "no"));
            }
            else if (value.TryGetValue<long>(out var small) && small is >= 0 and < 100)
            {
                flags.Add(prefix + pair.Key + "=" + small.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Each step needs an object. A missing key or a non-object step ends the walk with null, and
    /// an empty path returns the node itself.
    /// </summary>
    private static JsonNode? At(JsonNode? node, params ReadOnlySpan<string> path)
    {
        foreach (var key in path)
        {
            if (node is not JsonObject member)
            {
                return null;
            }
            node = member[key];
        }
        return node;
    }

    /// <summary>
    /// A string such as "true" is not treated as true; only a boolean true or a non-zero integer
    /// is.
    /// </summary>
    private static bool IsTrue(JsonNode? node) =>
        node is JsonValue value
        && ((value.TryGetValue<bool>(out var flag) && flag)
            || (value.TryGetValue<long>(out var number) && number != 0));

    /// <summary>
    /// Empty strings are treated as absent here, so every caller sees them as null.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    // A library count can arrive as a whole number, a fraction or a decimal string.
    private static long? Number(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }
        // Integers are tried first, so values that fit a long come through without rounding.
        if (value.TryGetValue<long>(out var whole))
        {
            return whole;
        }
        // Fractions are truncated toward zero, so 12.9 gives 12 and -3.7 gives -3. The 9e18 limit
        // keeps the cast inside the long range.
        if (value.TryGetValue<double>(out var fractional) && Math.Abs(fractional) < 9e18)
        {
            return (long)fractional;
        }
        // A string is parsed as an integer only, so "12.5" gives null.
        return value.TryGetValue<string>(out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// A new object is made on each call, because one JsonNode cannot be attached to two request
    /// bodies.
    /// </summary>
    private static JsonObject Zone() => new() { ["zoneName"] = PrimaryZone };

    /// <summary>
    /// For example, "records/query" gives _service + "/records/query?" + _query.
    /// </summary>
    private Uri Address(string path) => new(_service + "/" + path + "?" + _query);
}
