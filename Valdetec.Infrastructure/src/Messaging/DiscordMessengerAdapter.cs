/*
 * Reads a Discord app's local MMKV key/value store out of a device backup and serves it as a
 * read-only, paged messenger source. CreateAsync does all the reading up front. ReadSnapshotAsync
 * finds each MMKV data file in the containers' domains, pairs it with its ".crc" file to learn the
 * used length, walks the varint-framed key/value records and parses each value as JSON. Message
 * and user objects found at any depth are collected into dictionaries, then grouped into
 * per-channel timelines sorted newest first. The adapter methods afterwards only page over that
 * fixed snapshot with timestamp-plus-id cursors. Attachments are matched to backup files by file
 * name.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads Discord's MMKV cache from the registered bundle identifier.
/// </summary>
internal sealed partial class DiscordMessengerAdapter : IMessengerAdapter
{
    public const string BundleIdentifier = "com.hammerandchisel.discord";
    /// <summary>
    /// Upper bound on one framed value; a longer frame throws rather than allocating a buffer of
    /// that size.
    /// </summary>
    private const int MaximumJsonValueBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Computed once as the lowercase hex SHA-256 of a fixed descriptor string, and reported in
    /// probe results and every export record.
    /// </summary>
    private static readonly string SchemaFingerprint = Convert.ToHexStringLower(SHA256.HashData("discord-mmkv-v3-json-message:id,channel_id,author,content,timestamp"u8));
    private static readonly IReadOnlyDictionary<string, string> EmptyFields = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    private readonly IReadOnlyList<DiscordConversation> _conversations;
    /// <summary>
    /// Keyed by channel id. Each list is ordered newest first, which the cursor paging and the
    /// export order depend on.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<TimelineEvent>> _events;
    /// <summary>
    /// Keyed by the "discord:{messageId}:{attachmentId or index}" ids that TryReadMessage assigns.
    /// </summary>
    private readonly IReadOnlyDictionary<string, DiscordMediaReference> _media;
    /// <summary>
    /// Counts every framed value read; _recognizedValues counts only those in which at least one
    /// message object was found.
    /// </summary>
    private readonly long _sourceValues;
    private readonly long _recognizedValues;
    /// <summary>
    /// Private so that instances come only from CreateAsync, after the snapshot has been read.
    /// </summary>
    private DiscordMessengerAdapter(IReadOnlyList<MessengerContainer> containers, string appVersion, IBackupCatalog catalog, IBackupFileSystem files, DiscordSnapshot snapshot)
    {
        _containers = containers;
        _appVersion = appVersion;
        _catalog = catalog;
        _files = files;
        _conversations = snapshot.Conversations;
        _events = snapshot.Events;
        _media = snapshot.Media;
        _sourceValues = snapshot.SourceValues;
        _recognizedValues = snapshot.RecognizedValues;
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>([SchemaFingerprint], StringComparer.Ordinal);
    }
    /// <summary>
    /// Reads and parses the whole cache before returning. It throws when not a single message was
    /// recognized, so no adapter ever exists with an empty event map. Frame errors from
    /// ReadSnapshotAsync also propagate from here.
    /// </summary>
    public static async Task<DiscordMessengerAdapter> CreateAsync(IReadOnlyList<MessengerContainer> containers,string appVersion,IBackupCatalog catalog,IBackupFileSystem files,CancellationToken cancellationToken)
    {
        DiscordSnapshot snapshot = await ReadSnapshotAsync(containers,catalog,files,cancellationToken).ConfigureAwait(false);
        if (snapshot.Events.Count == 0) throw new InvalidDataException("The MMKV cache did not contain the registered Discord JSON message shape.");
        return new DiscordMessengerAdapter(containers,appVersion,catalog,files,snapshot);
    }
    public MessengerAppId App => MessengerAppId.Discord;public IReadOnlySet<string> BundleIdentifiers { get; }public IReadOnlySet<string> SchemaFingerprints { get; }
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        // withActors is true if any event carries a sender id or sender name; only when it is
        // false is the extra note about missing sender data appended.
        cancellationToken.ThrowIfCancellationRequested();bool withActors=_events.Values.SelectMany(events=>events).Any(item=>item.SenderId is not null||item.SenderDisplayName is not null);
        // The unrecognized-value figure is the framed values minus the recognized ones, clamped at
        // zero.
        return Task.FromResult(new MessengerProbeResult(App,BundleIdentifier,_appVersion,SchemaFingerprint,MessengerSchemaState.Recognized,MessengerProtectedStoreState.NotRequired,MessengerCompleteness.PartialSynchronizedCache,_containers,false,1,Math.Max(0,_sourceValues-_recognizedValues),"Locally cached Discord messages are readable from a plaintext, CRC-valid MMKV store. This is a synchronized cache rather than a complete account archive; remote-only and evicted content is not fabricated or fetched."+(withActors?string.Empty:" This cache does not retain a sender mapping or channel names for the recovered messages, so Valdetec labels those fields as unavailable instead of guessing.")));
    }
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(new HashSet<MessengerNodeKind>{MessengerNodeKind.Folder,MessengerNodeKind.Folder,MessengerNodeKind.Channel},new HashSet<TimelineEventKind>{TimelineEventKind.Message,TimelineEventKind.SystemNotice,TimelineEventKind.Attachment,TimelineEventKind.Attachment,TimelineEventKind.Unknown},new HashSet<string>(["text","sender","channel","attachment"],StringComparer.Ordinal),new HashSet<MessengerExportFormat>{MessengerExportFormat.Csv,MessengerExportFormat.Json,MessengerExportFormat.Json,MessengerExportFormat.Text,MessengerExportFormat.Text,MessengerExportFormat.RichHtmlSingleFile,MessengerExportFormat.RichHtmlPortableFolder},MessengerCompleteness.PartialSynchronizedCache));
    }
    /// <summary>
    /// At the root there is a single "inbox" folder. It appears only on the first page, so any
    /// cursor gives an empty page. Channels are the children of "inbox", and any other parent has
    /// none.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(string? parentNodeId,MessengerCursor? after,int limit,CancellationToken cancellationToken)
    {
        ValidateLimit(limit);cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId is null)return Task.FromResult(after is null?new MessengerPage<MessengerNode>([new MessengerNode("inbox",null,MessengerNodeKind.Folder,"Discord",null,null,_conversations.Count,false,false,false,EmptyFields)],null):new MessengerPage<MessengerNode>(Array.Empty<MessengerNode>(),null));
        if (!string.Equals(parentNodeId,"inbox",StringComparison.Ordinal))return Task.FromResult(new MessengerPage<MessengerNode>(Array.Empty<MessengerNode>(),null));
        IReadOnlyList<DiscordConversation> pageItems=Page(_conversations,after,limit,out MessengerCursor? next);
        var values=new List<MessengerNode>();values.AddRange(pageItems.Select(item=>new MessengerNode(item.Id,"inbox",MessengerNodeKind.Channel,item.Title,item.LatestPreview,null,item.EventCount,false,false,false,new Dictionary<string,string>(StringComparer.Ordinal){["hierarchyState"]="channel-metadata-not-retained"})));
        return Task.FromResult(new MessengerPage<MessengerNode>(values,next));
    }
    /// <summary>
    /// A null parent and "inbox" both list every channel. The unread count is always 0 because the
    /// cache keeps no unread state.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(string? parentNodeId,MessengerCursor? after,int limit,CancellationToken cancellationToken)
    {
        ValidateLimit(limit);cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId is not null&&!string.Equals(parentNodeId,"inbox",StringComparison.Ordinal))return Task.FromResult(new MessengerPage<ConversationSummary>(Array.Empty<ConversationSummary>(),null));
        IReadOnlyList<DiscordConversation> pageItems=Page(_conversations,after,limit,out MessengerCursor? next);
        var values=new List<ConversationSummary>();values.AddRange(pageItems.Select(item=>new ConversationSummary(item.Id,"inbox",item.Title,item.Participants,null,item.LatestTime,item.LatestPreview,0,false,false,false,null,MessengerCompleteness.PartialSynchronizedCache,new Dictionary<string,string>(StringComparer.Ordinal){["channelId"]=item.Id,["unreadState"]="not-retained",["channelMetadata"]="not-retained"},MessengerConversationKind.Channel)));
        return Task.FromResult(new MessengerPage<ConversationSummary>(values,next));
    }
    /// <summary>
    /// An unknown conversation id gives an empty page, not an exception. Because the list is newest
    /// first, each "before" cursor moves toward older events.
    /// </summary>
    public Task<MessengerPage<TimelineEvent>> GetTimelineAsync(string conversationId,MessengerCursor? before,int limit,CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);ValidateLimit(limit);cancellationToken.ThrowIfCancellationRequested();
        if (!_events.TryGetValue(conversationId,out IReadOnlyList<TimelineEvent>? events))return Task.FromResult(new MessengerPage<TimelineEvent>(Array.Empty<TimelineEvent>(),null));
        return Task.FromResult(new MessengerPage<TimelineEvent>(PageEvents(events,before,limit,out MessengerCursor? next),next));
    }
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync([EnumeratorCancellation]CancellationToken cancellationToken)
    {
        // Every conversation id has an entry in _events, because conversations are built from the
        // keys of that map.
        foreach(DiscordConversation conversation in _conversations)foreach(TimelineEvent item in _events[conversation.Id]){cancellationToken.ThrowIfCancellationRequested();
            // The searchable text is the message text followed by the attachment file names,
            // trimmed. An attachment with no MIME type is indexed as application/octet-stream.
            yield return new MessengerSearchDocument(item.Id,item.ConversationId,item.Timestamp,MessengerReaderSupport.SearchSender(item),string.Join(' ',item.Content?.Text??string.Empty,string.Join(' ',item.Content?.Attachments.Select(value=>value.FileName)??Array.Empty<string>())).Trim(),[.. item.Content?.Attachments.Select(value=>value.MimeType??"application/octet-stream")??[]],item.IsFromOwner,false);
            await Task.Yield();
        }
    }
    /// <summary>
    /// A catalog search by file name, capped at 200 hits, is narrowed to the containers' domains
    /// and to an exact case-insensitive name. Only a single match counts as resolved. With zero or
    /// several matches (for example two "image.png" files in the domain) the media is reported
    /// Missing, with the cached name, type and size.
    /// </summary>
    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId,CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        if(!_media.TryGetValue(mediaId,out DiscordMediaReference? reference))return new MessengerMedia(mediaId,MessengerMediaState.Missing,"attachment",null,null,null,null,"The media identifier is not present in the local Discord cache.");
        HashSet<string> domains=_containers.Select(value=>value.Domain).ToHashSet(StringComparer.Ordinal);BackupEntry[] matches=(await _catalog.SearchAsync(reference.FileName,new SearchOptions(Kind:NodeKind.File,Limit:200),cancellationToken).ConfigureAwait(false)).Where(entry=>domains.Contains(entry.Domain)&&string.Equals(entry.Name,reference.FileName,StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length==1?new MessengerMedia(mediaId,MessengerMediaState.Resolved,matches[0].Name,reference.MimeType,matches[0].Size,matches[0].Domain,matches[0].RelativePath,null):new MessengerMedia(mediaId,MessengerMediaState.Missing,reference.FileName,reference.MimeType,reference.ByteLength,null,null,"Discord retained attachment metadata but no byte-exact local file was found. Valdetec does not fetch the remote URL.");
    }
    /// <summary>
    /// Returns null unless resolution yielded a located file and the catalog still has an entry at
    /// that domain and path.
    /// </summary>
    public async Task<Stream?> OpenMediaAsync(string mediaId,CancellationToken cancellationToken){MessengerMedia media=await ResolveMediaAsync(mediaId,cancellationToken).ConfigureAwait(false);if(media.State is not MessengerMediaState.Resolved and not MessengerMediaState.CachedPreview||media.Domain is null||media.RelativePath is null)return null;BackupEntry? entry=await _catalog.FindAsync(media.Domain,media.RelativePath,cancellationToken).ConfigureAwait(false);return entry is null?null:await _files.OpenReadAsync(entry,cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Walks the newest-first list from its end, so records come out oldest first. Each attachment
    /// is resolved in turn before its record is yielded.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(string conversationId,[EnumeratorCancellation]CancellationToken cancellationToken)
    {
        if(!_events.TryGetValue(conversationId,out IReadOnlyList<TimelineEvent>? events))yield break;
        for(int index=events.Count-1;index>=0;index--)
        {
            cancellationToken.ThrowIfCancellationRequested();TimelineEvent item=events[index];var media=new List<MessengerMedia>();
            foreach(MessageAttachmentContent attachment in item.Content?.Attachments??[])media.Add(await ResolveMediaAsync(attachment.MediaId,cancellationToken).ConfigureAwait(false));
            yield return new MessengerExportRecord(item,media,SchemaFingerprint,MessengerCompleteness.PartialSynchronizedCache);
        }
    }
    private static async Task<DiscordSnapshot> ReadSnapshotAsync(IReadOnlyList<MessengerContainer> containers,IBackupCatalog catalog,IBackupFileSystem files,CancellationToken cancellationToken)
    {
        // Candidate data files are the catalog hits, capped at 5000, that are in a container
        // domain, have "mmkv" in the path and do not end in ".crc". That suffix check is
        // case-sensitive.
        HashSet<string> domains=containers.Select(value=>value.Domain).ToHashSet(StringComparer.Ordinal);BackupEntry[] entries=(await catalog.SearchAsync("mmkv",new SearchOptions(Kind:NodeKind.File,Limit:5000),cancellationToken).ConfigureAwait(false)).Where(entry=>domains.Contains(entry.Domain)&&entry.RelativePath.Contains("mmkv",StringComparison.OrdinalIgnoreCase)&&!entry.RelativePath.EndsWith(".crc",StringComparison.Ordinal)).ToArray();
        // The maps are keyed by id, so when the same message or user appears in several values the
        // last one read wins.
        var messages=new Dictionary<string,DiscordMessage>(StringComparer.Ordinal);var users=new Dictionary<string,DiscordUser>(StringComparer.Ordinal);var media=new Dictionary<string,DiscordMediaReference>(StringComparer.Ordinal);long sourceValues=0,recognizedValues=0;
        foreach(BackupEntry dataEntry in entries)
        {
            // A data file without a ".crc" companion is skipped, since its used length cannot be
            // determined.
            BackupEntry? metaEntry=await catalog.FindAsync(dataEntry.Domain,dataEntry.RelativePath+".crc",cancellationToken).ConfigureAwait(false);if(metaEntry is null)continue;
            await using Stream data=await files.OpenReadAsync(dataEntry,cancellationToken).ConfigureAwait(false);await using Stream meta=await files.OpenReadAsync(metaEntry,cancellationToken).ConfigureAwait(false);
            // Records start after a 4-byte header and end at 4 plus the size taken from the
            // header. A leading varint before the first key is read and discarded.
            uint actualSize=await ReadActualSizeAsync(data,meta,cancellationToken).ConfigureAwait(false);long end=4+actualSize;data.Position=4;_=await ReadVarintAsync(data,end,cancellationToken).ConfigureAwait(false);
            while(data.Position<end)
            {
                // A zero-length key or a key running past the used length throws and aborts the
                // whole snapshot. Keys are skipped unread, because only the values are parsed.
                uint keyLength=await ReadVarintAsync(data,end,cancellationToken).ConfigureAwait(false);if(keyLength==0||keyLength>end-data.Position)throw new InvalidDataException("Discord MMKV contains an invalid key frame.");
                data.Position+=keyLength;uint valueLength=await ReadVarintAsync(data,end,cancellationToken).ConfigureAwait(false);
                // A zero-length value passes this check; CollectMessages then rejects it as empty.
                if(valueLength>end-data.Position||valueLength>MaximumJsonValueBytes)throw new InvalidDataException("Discord MMKV contains an invalid or oversized value frame.");
                var value=new byte[checked((int)valueLength)];await ReadExactAsync(data,value,cancellationToken).ConfigureAwait(false);sourceValues++;if(CollectMessages(value,messages,users,media))recognizedValues++;
            }
        }
        // An owner id is set only when exactly one distinct user id is flagged as the current
        // user. Take(2) is enough to tell one from many. With none or several, no message is
        // marked as the owner's.
        string[] ownerCandidates=users.Values.Where(value=>value.IsOwner).Select(value=>value.Id).Distinct(StringComparer.Ordinal).Take(2).ToArray();string? ownerId=ownerCandidates is [{} single]?single:null;
        // Each message gets its mentions rendered. The sender is its own name, else the cached
        // user's display name, else the raw sender id. The address is its own username, else the
        // user's. Messages are then grouped by channel and sorted by timestamp, then id, both
        // descending, with a missing timestamp sorted as MinValue, that is, oldest.
        Dictionary<string,IReadOnlyList<TimelineEvent>> events=messages.Values.Select(value=>value with{Text=RenderMarkup(value.Text,users),Sender=FirstMeaningful(value.Sender,value.SenderId is not null&&users.TryGetValue(value.SenderId,out DiscordUser? user)?user.DisplayName:null,value.SenderId),SenderAddress=FirstMeaningful(value.SenderAddress,value.SenderId is not null&&users.TryGetValue(value.SenderId,out DiscordUser? sender)?sender.Address:null)}).GroupBy(value=>value.ChannelId,StringComparer.Ordinal).ToDictionary(group=>group.Key,group=>{var result=new List<TimelineEvent>();result.AddRange(group.OrderByDescending(value=>value.Timestamp??DateTimeOffset.MinValue).ThenByDescending(value=>value.Id,StringComparer.Ordinal).Select(value=>ToTimeline(value,ownerId)));return (IReadOnlyList<TimelineEvent>)result;},StringComparer.Ordinal);
        // list[0] is the newest event because of the sort above, and every group is non-empty. Up
        // to 20 distinct sender names become participants, and the first four form the title.
        DiscordConversation[] conversations=[.. events.Select(pair=>{IReadOnlyList<TimelineEvent> list=pair.Value;string[] participants=[.. list.Select(value=>value.SenderDisplayName??value.SenderId).Where(value=>!string.IsNullOrWhiteSpace(value)).Select(value=>value!).Distinct(StringComparer.Ordinal).Take(20)];TimelineEvent latest=list[0];string title=participants.Length==0?"Discord channel":string.Join(", ",participants.Take(4));return new DiscordConversation(pair.Key,title,participants,latest.Timestamp,Preview(latest),list.Count);}).OrderByDescending(value=>value.LatestTime??DateTimeOffset.MinValue).ThenByDescending(value=>value.Id,StringComparer.Ordinal)];
        return new DiscordSnapshot(conversations,events,media,sourceValues,recognizedValues);
    }
    /// <summary>
    /// Returns true only if the value parsed as JSON and held at least one message object.
    /// </summary>
    private static bool CollectMessages(byte[] encodedValue,Dictionary<string,DiscordMessage> messages,Dictionary<string,DiscordUser> users,Dictionary<string,DiscordMediaReference> media)
    {
        // Unwrap and TrimAsciiWhitespace only ever drop leading bytes, so the remaining span is
        // always a suffix of encodedValue.
        ReadOnlySpan<byte> outerValue=Unwrap(encodedValue);outerValue=TrimAsciiWhitespace(outerValue);if(outerValue.IsEmpty||(outerValue[0]!='['&&outerValue[0]!='{'))return false;
        // The parse starts at the suffix's offset in the original array. For example, with bytes
        // [0x02,'{','}'] the prefix is stripped, and parsing starts at offset 3 - 2 = 1. Nesting
        // past 64 levels raises JsonException, which counts as unrecognized.
        try{using JsonDocument document=JsonDocument.Parse(encodedValue.AsMemory(outerValue.Length==encodedValue.Length?0:encodedValue.Length-outerValue.Length),new JsonDocumentOptions{MaxDepth=64});return CollectElement(document.RootElement,messages,users,media,0);}
        catch(JsonException){return false;}
    }
    /// <summary>
    /// Walks every object and array recursively, so messages nested inside other payloads are found
    /// too. A message's author object, having an id and a username, is recorded as a user on its
    /// own visit.
    /// </summary>
    private static bool CollectElement(JsonElement element,Dictionary<string,DiscordMessage> messages,Dictionary<string,DiscordUser> users,Dictionary<string,DiscordMediaReference> media,int depth)
    {
        // The depth cap mirrors the parser's MaxDepth, so recursion cannot run deeper than the
        // document allows.
        if(depth>=64)return false;bool found=false;
        if(element.ValueKind==JsonValueKind.Object)
        {
            if(TryReadUser(element,out DiscordUser? user))users[user.Id]=user;
            if(TryReadMessage(element,media,out DiscordMessage? message)){messages[message.Id]=message;found=true;}
            // found accumulates over the whole subtree, so a value counts as recognized if any
            // nested object is a message.
            foreach(JsonProperty property in element.EnumerateObject())found|=CollectElement(property.Value,messages,users,media,depth+1);
        }
        else if(element.ValueKind==JsonValueKind.Array)foreach(JsonElement child in element.EnumerateArray())found|=CollectElement(child,messages,users,media,depth+1);
        return found;
    }
    /// <summary>
    /// Ids may be JSON strings or numbers. Numbers keep their raw text, so long numeric ids are
    /// never rounded.
    /// </summary>
    private static bool TryReadMessage(JsonElement value,Dictionary<string,DiscordMediaReference> media,out DiscordMessage? message)
    {
        message=null;string? id=IdentifierProperty(value,"id"),channelId=IdentifierProperty(value,"channel_id");if(id is null||channelId is null)return false;
        // author may be an object, a bare id string or a number, with author_id as a fallback. For
        // objects the display name prefers global_name, then username, then the id.
        JsonElement author=value.TryGetProperty("author",out JsonElement element)?element:default;string? authorId=author.ValueKind switch{JsonValueKind.Object=>IdentifierProperty(author,"id"),JsonValueKind.String=>author.GetString(),JsonValueKind.Number=>author.GetRawText(),_=>null};authorId??=IdentifierProperty(value,"author_id");string? sender=author.ValueKind==JsonValueKind.Object?FirstMeaningful(StringProperty(author,"global_name"),StringProperty(author,"username"),authorId):authorId;string? username=author.ValueKind==JsonValueKind.Object?StringProperty(author,"username"):null;
        string? content=StringProperty(value,"content");DateTimeOffset? timestamp=DateProperty(value,"timestamp");DateTimeOffset? edited=DateProperty(value,"edited_timestamp");
        // An object with id and channel_id but none of content, timestamp, attachments or embeds
        // is not treated as a message.
        if(content is null&&timestamp is null&&!value.TryGetProperty("attachments",out _)&&!value.TryGetProperty("embeds",out _))return false;
        var attachments=new List<MessageAttachmentContent>();if(value.TryGetProperty("attachments",out JsonElement attachmentsElement)&&attachmentsElement.ValueKind==JsonValueKind.Array)
            foreach(JsonElement attachment in attachmentsElement.EnumerateArray())if(attachment.ValueKind==JsonValueKind.Object)
            {
                // Attachment ids are read only when they are strings. Otherwise the position among
                // the object entries added so far is used, so two id-less attachments on message
                // 42 become "discord:42:0" and "discord:42:1".
                string? attachmentId=StringProperty(attachment,"id");string fileName=SafeFileName(StringProperty(attachment,"filename"),attachmentId??id);string mediaId="discord:"+id+":"+(attachmentId??attachments.Count.ToString(CultureInfo.InvariantCulture));string? mimeType=StringProperty(attachment,"content_type");long? size=Int64Property(attachment,"size");
                media[mediaId]=new DiscordMediaReference(fileName,mimeType,size);attachments.Add(new MessageAttachmentContent(mediaId,fileName,mimeType,size,null,MessageAttachmentContent.RemoteOnlyFields));
            }
        // The reply target is taken from message_reference.message_id when that is an object
        // property.
        string? quoted=null;if(value.TryGetProperty("message_reference",out JsonElement reference)&&reference.ValueKind==JsonValueKind.Object)quoted=IdentifierProperty(reference,"message_id");
        message=new DiscordMessage(id,channelId,timestamp,edited,authorId,sender,username,content,quoted,attachments,Int64Property(value,"type"),Int64Property(value,"flags"));return true;
    }
    private static bool TryReadUser(JsonElement value,out DiscordUser? user)
    {
        // A user needs an id and a non-blank global_name or username. The username is kept
        // separately as the address.
        user=null;string? id=IdentifierProperty(value,"id"),username=StringProperty(value,"username"),name=FirstMeaningful(StringProperty(value,"global_name"),username);if(id is null||name is null)return false;
        // Only a literal JSON true in "me" or "is_current_user" flags the owner.
        bool owner=BooleanProperty(value,"me")||BooleanProperty(value,"is_current_user");user=new DiscordUser(id,name,username,owner);return true;
    }
    internal sealed record DiscordUser(string Id,string DisplayName,string? Address,bool IsOwner);
    internal static string RenderMarkup(string text,IReadOnlyDictionary<string,DiscordUser> users)
    {
        // Text without '<' cannot contain any of the markup forms, so the regex is skipped. Null
        // and empty input is returned as is.
        if(string.IsNullOrEmpty(text)||!text.Contains('<',StringComparison.Ordinal))return text;
        // Known user mentions become "@" plus the display name, and unknown ones "@unknown user".
        // Role and channel mentions become generic placeholders because the cache keeps no names
        // for them. Custom emoji become ":name:".
        return Markup().Replace(text,match=>{if(match.Groups["user"].Success)return users.TryGetValue(match.Groups["user"].Value,out DiscordUser? user)?"@"+user.DisplayName:"@unknown user";if(match.Groups["role"].Success)return "@role";if(match.Groups["channel"].Success)return "#channel";if(match.Groups["emoji"].Success)return ":"+match.Groups["emoji"].Value+":";
            // Timestamp markup is rendered in UTC, so "<t:0:R>" becomes "1970-01-01 00:00 UTC".
            // Values outside the checked range, which lies within what FromUnixTimeSeconds
            // accepts, are left exactly as written.
            if(!long.TryParse(match.Groups["time"].Value,NumberStyles.Integer,CultureInfo.InvariantCulture,out long seconds)||seconds<=-62_135_596_800||seconds>253_402_300_799)return match.Value;return DateTimeOffset.FromUnixTimeSeconds(seconds).ToString("yyyy-MM-dd HH:mm 'UTC'",CultureInfo.InvariantCulture);});
    }
    /// <summary>
    /// Ids are 5 to 25 digits. "!" in user mentions, the "a" prefix on emoji and the one-letter
    /// style suffix on timestamps are optional and do not change the output.
    /// </summary>
    [GeneratedRegex("<@!?(?<user>\\d{5,25})>|<@&(?<role>\\d{5,25})>|<#(?<channel>\\d{5,25})>|<a?:(?<emoji>\\w{1,64}):\\d{5,25}>|<t:(?<time>-?\\d{1,13})(?::[tTdDfFR])?>")]
    private static partial Regex Markup();
    /// <summary>
    /// The .crc stream must hold at least 32 bytes and the data stream at least 4, or
    /// ReadExactAsync throws.
    /// </summary>
    private static async Task<uint> ReadActualSizeAsync(Stream data,Stream meta,CancellationToken cancellationToken)
    {
        var dataHeader=new byte[4];var metaHeader=new byte[32];await ReadExactAsync(data,dataHeader,cancellationToken).ConfigureAwait(false);await ReadExactAsync(meta,metaHeader,cancellationToken).ConfigureAwait(false);
        // The version is read little-endian at offset 4 of the .crc header. From version 3 on, the
        // used size comes from offset 28 there; before that it comes from the data file's first 4
        // bytes.
        uint version=BinaryPrimitives.ReadUInt32LittleEndian(metaHeader.AsSpan(4));uint actual=version>=3?BinaryPrimitives.ReadUInt32LittleEndian(metaHeader.AsSpan(28)):BinaryPrimitives.ReadUInt32LittleEndian(dataHeader);
        // Versions of 7 and above, and sizes larger than the data after its 4-byte header, are
        // rejected.
        if(version>=7||actual>(ulong)(data.Length-4))throw new InvalidDataException("Discord MMKV header is invalid.");return actual;
    }
    /// <summary>
    /// Decodes a little-endian base-128 varint of at most five bytes; on the fifth, only the low
    /// four bits may be set, so the result fits in 32 bits. For example, 0xAC 0x02 gives 44 + (2
    /// &lt;&lt; 7) = 300. End of stream, reaching the record end, or an over-long encoding all
    /// throw.
    /// </summary>
    private static async Task<uint> ReadVarintAsync(Stream stream,long end,CancellationToken cancellationToken){uint result=0;for(int shift=0;shift<35&&stream.Position<end;shift+=7){int value=stream.ReadByte();cancellationToken.ThrowIfCancellationRequested();if(value<0||(shift==28&&(value&0xF0)!=0))break;result|=(uint)(value&0x7F)<<shift;if((value&0x80)==0)return result;}throw new InvalidDataException("Discord MMKV contains a malformed varint.");}
    /// <summary>
    /// ReadAsync may return fewer bytes than asked for, so this loops until the buffer is full. A
    /// zero-byte read means the stream ended early.
    /// </summary>
    private static async Task ReadExactAsync(Stream stream,Memory<byte> destination,CancellationToken cancellationToken){int offset=0;while(offset<destination.Length){int read=await stream.ReadAsync(destination[offset..],cancellationToken).ConfigureAwait(false);if(read==0)throw new EndOfStreamException("Discord MMKV ended inside a framed value.");offset+=read;}}
    private static ReadOnlySpan<byte> Unwrap(ReadOnlySpan<byte> value)
    {
        // Strips a leading varint only when its value equals exactly the number of bytes after it.
        // For example, [0x02,'{','}'] gives "{}". Any other input, including one whose varint is
        // too long, is returned unchanged.
        uint size=0;for(int index=0,shift=0;index<value.Length&&shift<35;index++,shift+=7){byte digit=value[index];if(shift==28&&(digit&0xF0)!=0)return value;size|=(uint)(digit&0x7F)<<shift;if((digit&0x80)==0)return (ulong)size==(ulong)value.Length-(ulong)index-1UL?value[(index+1)..]:value;}return value;
    }
    /// <summary>
    /// Only leading tab, LF, CR and space are removed; trailing whitespace is accepted by the JSON
    /// parser.
    /// </summary>
    private static ReadOnlySpan<byte> TrimAsciiWhitespace(ReadOnlySpan<byte> value){int index=0;while(index<value.Length&&value[index] is 9 or 10 or 13 or 32)index++;return value[index..];}
    private static string? StringProperty(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)&&property.ValueKind==JsonValueKind.String?property.GetString():null;
    /// <summary>
    /// Number ids keep their raw text rather than being converted, so the exact digits survive.
    /// </summary>
    private static string? IdentifierProperty(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)?property.ValueKind switch{JsonValueKind.String=>property.GetString(),JsonValueKind.Number=>property.GetRawText(),_=>null}:null;
    private static long? Int64Property(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)&&property.TryGetInt64(out long result)?result:null;
    private static bool BooleanProperty(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)&&property.ValueKind==JsonValueKind.True;
    private static DateTimeOffset? DateProperty(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)&&property.ValueKind==JsonValueKind.String&&property.TryGetDateTimeOffset(out DateTimeOffset result)?result:null;
    /// <summary>
    /// Returns null when every candidate is null, empty or whitespace.
    /// </summary>
    private static string? FirstMeaningful(params string?[] values)=>values.FirstOrDefault(value=>!string.IsNullOrWhiteSpace(value));
    /// <summary>
    /// Path.GetFileName drops any directory part, so "dir/photo.png" becomes "photo.png". A blank
    /// name, or one that is only a directory, falls back to "attachment-" plus the attachment or
    /// message id.
    /// </summary>
    private static string SafeFileName(string? value,string fallback){string result=string.IsNullOrWhiteSpace(value)?"attachment-"+fallback:Path.GetFileName(value);return string.IsNullOrWhiteSpace(result)?"attachment-"+fallback:result;}
    private static IReadOnlyList<string> ExtractLinks(string? text)
    {
        // Splits on whitespace, trims surrounding brackets and trailing punctuation, and keeps
        // distinct absolute http and https URLs in their first-seen order.
        if(string.IsNullOrWhiteSpace(text))return Array.Empty<string>();var values=new List<string>();values.AddRange(text.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries).Select(value=>value.Trim('(',')','[',']','<','>',',','.',';')).Where(value=>Uri.TryCreate(value,UriKind.Absolute,out Uri? uri)&&uri.Scheme is "http" or "https").Distinct(StringComparer.Ordinal));
        return values;
    }
    /// <summary>
    /// The text if it is non-blank, else the first attachment's file name, else null.
    /// </summary>
    private static string? Preview(TimelineEvent item)=>string.IsNullOrWhiteSpace(item.Content?.Text)?item.Content?.Attachments.Count>0?item.Content.Attachments[0].FileName:null:item.Content.Text;
    private static DiscordConversation[] Page(IReadOnlyList<DiscordConversation> source,MessengerCursor? after,int limit,out MessengerCursor? next)
    {
        (long Ticks,string Id)? cursor=ParseCursor(after);DiscordConversation[] result=source.Where(value=>cursor is null||(value.LatestTime??DateTimeOffset.MinValue).UtcTicks<cursor.Value.Ticks||((value.LatestTime??DateTimeOffset.MinValue).UtcTicks==cursor.Value.Ticks&&string.CompareOrdinal(value.Id,cursor.Value.Id)<0)).Take(limit+1).ToArray();
        // One extra item is taken to detect a further page. With limit 2 and three items left, two
        // are returned and the cursor points at the second.
        next=result.Length>limit?Cursor(result[limit-1].LatestTime,result[limit-1].Id):null;return result.Length<=limit?result:result[..limit];
    }
    private static TimelineEvent[] PageEvents(IReadOnlyList<TimelineEvent> source,MessengerCursor? before,int limit,out MessengerCursor? next)
    {
        (long Ticks,string Id)? cursor=ParseCursor(before);TimelineEvent[] result=source.Where(value=>cursor is null||(value.Timestamp??DateTimeOffset.MinValue).UtcTicks<cursor.Value.Ticks||((value.Timestamp??DateTimeOffset.MinValue).UtcTicks==cursor.Value.Ticks&&string.CompareOrdinal(value.Id,cursor.Value.Id)<0)).Take(limit+1).ToArray();
        next=result.Length>limit?Cursor(result[limit-1].Timestamp,result[limit-1].Id):null;return result.Length<=limit?result:result[..limit];
    }
    /// <summary>
    /// The token is "ticks:" plus the Base64 of the id's UTF-8 bytes. Base64 keeps any ':' in the
    /// id from confusing the split, so ticks 5 and id "42" give "5:NDI=".
    /// </summary>
    private static MessengerCursor Cursor(DateTimeOffset? timestamp,string id)=>new((timestamp?.UtcTicks??0).ToString(CultureInfo.InvariantCulture)+":"+Convert.ToBase64String(Encoding.UTF8.GetBytes(id)));
    private static (long Ticks,string Id)? ParseCursor(MessengerCursor? cursor)
    {
        // The split is at the first ':'. A missing or leading separator, or ticks that are not an
        // integer, throws ArgumentException.
        if(cursor is null)return null;int separator=cursor.Token.IndexOf(':',StringComparison.Ordinal);if(separator<=0||!long.TryParse(cursor.Token.AsSpan(0,separator),NumberStyles.Integer,CultureInfo.InvariantCulture,out long ticks))throw new ArgumentException("The Discord cursor is invalid.",nameof(cursor));
        // Invalid Base64 is rethrown as ArgumentException, so callers see one exception type for
        // any bad cursor.
        try{return (ticks,Encoding.UTF8.GetString(Convert.FromBase64String(cursor.Token[(separator+1)..])));}catch(FormatException exception){throw new ArgumentException("The Discord cursor is invalid.",nameof(cursor),exception);}
    }
    /// <summary>
    /// Page sizes from 1 to 1000 are allowed; anything else throws.
    /// </summary>
    private static void ValidateLimit(int limit){if(limit is<1 or>1_000)throw new ArgumentOutOfRangeException(nameof(limit));}
    /// <summary>
    /// Text wins over attachments for the kind; a message from the single flagged user is the
    /// owner's. The Discord type and flags numbers are kept as app fields.
    /// </summary>
    private static TimelineEvent ToTimeline(DiscordMessage message,string? ownerId)
    {
        var fields=new Dictionary<string,string>(StringComparer.Ordinal);
        if(message.Type is {} type)fields["discordType"]=type.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if(message.Flags is {} flags)fields["discordFlags"]=flags.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Without a single owner id from the snapshot, no message is marked as the owner's.
        bool owner=ownerId is not null&&string.Equals(message.SenderId,ownerId,StringComparison.Ordinal);
        // Non-blank text that quotes another message is a Reply rather than a plain Message.
        TimelineEventKind kind=!string.IsNullOrWhiteSpace(message.Text)?(message.QuotedId is null?TimelineEventKind.Message:TimelineEventKind.Reply):message.Attachments.Count>0?TimelineEventKind.Attachment:TimelineEventKind.Unknown;
        // A message counts as edited whenever an edited timestamp was parsed. The same fields
        // dictionary is shared by the content and the event.
        return new TimelineEvent(message.Id,message.ChannelId,kind,message.Timestamp,message.SenderId,message.Sender,owner,
            new MessageContent(message.Text,Array.Empty<MessageMention>(),MessengerReaderSupport.ExtractLinks(message.Text),Array.Empty<string>(),message.Attachments,message.QuotedId is null?null:message.QuotedId,fields),
            message.QuotedId is null?null:message.QuotedId,message.EditedTimestamp is not null,false,null,fields,SenderAddress:message.SenderAddress);
    }
    /// <summary>
    /// SenderAddress carries the author's username, and Type and Flags the raw Discord numbers when
    /// present.
    /// </summary>
    private sealed record DiscordMessage(string Id,string ChannelId,DateTimeOffset? Timestamp,DateTimeOffset? EditedTimestamp,string? SenderId,string? Sender,string? SenderAddress,string? Text,string? QuotedId,IReadOnlyList<MessageAttachmentContent> Attachments,long? Type,long? Flags);
    /// <summary>
    /// EventCount is the number of timeline events in the channel, and LatestTime the timestamp of
    /// its newest one.
    /// </summary>
    private sealed record DiscordConversation(string Id,string Title,IReadOnlyList<string> Participants,DateTimeOffset? LatestTime,string? LatestPreview,long EventCount);
    /// <summary>
    /// ByteLength is the attachment's declared "size", which ResolveMediaAsync reports when no file
    /// is found.
    /// </summary>
    private sealed record DiscordMediaReference(string FileName,string? MimeType,long? ByteLength);
    /// <summary>
    /// The whole result of ReadSnapshotAsync, handed to the constructor and never changed
    /// afterwards.
    /// </summary>
    private sealed record DiscordSnapshot(IReadOnlyList<DiscordConversation> Conversations,IReadOnlyDictionary<string,IReadOnlyList<TimelineEvent>> Events,IReadOnlyDictionary<string,DiscordMediaReference> Media,long SourceValues,long RecognizedValues);
}
