using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Cloud;
using Serilog;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Keeps one person signed in to their own iCloud, and keeps the iCloud Photos preferences: whether the feature is
/// on, whether the sign-in is remembered for the next run, the folders fetched into, the backups Keep filled is on
/// for and the last fetch of each.
///
/// <para>The password and the code are never written anywhere: only the session cookies are, and only while
/// "Stay signed in" is on. They are encrypted with a key only that person's Windows sign-in can reach, so from
/// another Windows account, or off a backup drive taken elsewhere, they decrypt to nothing.</para>
///
/// <para>Every fetch is remembered by the backup it was made for, so the next one for the same backup can tell
/// whether anything new wants fetching.</para>
/// </summary>
public sealed partial class ICloudPhotos : ObservableObject
{
    /// <summary>Where the switch and the known-fetch records are kept, in the data folder.</summary>
    public const string PreferencesName = "icloud.json";

    /// <summary>Where the kept sign-in is written, beside that file.</summary>
    public const string SessionName = "icloud-session.dpapi";

    /// <summary>The few words that keep the session readable only by the person who wrote it, on this computer.</summary>
    private static readonly byte[] SessionEntropy = "Valdetec.ICloudSession.v1"u8.ToArray();

    /// <summary>
    /// Case-insensitive, so backup folders that differ only in case count as the same backup.
    /// </summary>
    private readonly Dictionary<string, ICloudFetchRecord> _fetches = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _folders = new();
    private readonly string _preferences;
    private readonly string _sessionFile;

    /// <summary>
    /// Backups Keep filled is on for - keyed by the same canonical folder <see cref="_fetches"/> is, so the two
    /// cannot disagree about which backup is which - mapped to the name it was turned on under.
    /// </summary>
    private readonly Dictionary<string, string> _kept = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where each kept backup's own copies of iCloud Photos are (see <see cref="FolderFor"/>): there so far.</summary>
    private readonly Dictionary<string, string> _backupFolders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// False until the person has touched "Stay signed in"; until then it loads as on.
    /// </summary>
    private bool _staySignedInChosen;
    /// <summary>
    /// Persisted so that a session file that could not be deleted is never used by a later run.
    /// </summary>
    private bool _keptSessionRevoked;
    private readonly IICloudSignIn? _signIn;
    private readonly Func<HttpMessageHandler> _network;
    private Task<bool>? _signingIn;
    private string _userAgent = string.Empty;
    private CloudCookies? _cookies;
    private bool _loading;

    public ICloudPhotos(string dataFolder, IICloudSignIn? signIn, Func<HttpMessageHandler>? network = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataFolder);

        _preferences = Path.Combine(dataFolder, PreferencesName);
        _sessionFile = Path.Combine(dataFolder, SessionName);
        _signIn = signIn;
        _network = network ?? Cloud.CloudClient.NetworkHandler;
        Load();
        // Load has finished here and _loading is false again, so DeleteKeptSession can save its
        // revoked flag. Removal runs when the feature is off as well as when "Stay signed in" is
        // off.
        if (!StaySignedIn || !IsEnabled)
        {
            DeleteKeptSession();
            // Off means off: the written copy goes, and with "Stay signed in" off so does the sign-in window's own.
            if (!StaySignedIn && _signIn is not null)
                _ = _signIn.ForgetAsync();
            return;
        }

        // On: pick up where the last run of this program left off.
        RestoreKeptSession();
    }

    /// <summary>True while a sign-in that was remembered for next time is still in place for the next backup.</summary>
    public bool HasKeptSession => !_keptSessionRevoked && File.Exists(_sessionFile);

    /// <summary>When the session was last checked against iCloud - for Settings to say "verified some time ago".</summary>
    public DateTimeOffset? SessionCheckedAt { get; private set; }

    /// <summary>Whether iCloud Photos is switched on; switching it off signs out.</summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; }

    /// <summary>True when the sign-in is remembered, so a second backup of the other iPhone is not asked for it again.</summary>
    [ObservableProperty]
    public partial bool StaySignedIn { get; set; } = true;

    /// <summary>The folder the last fetch was saved in, so the next backup opens on it.</summary>
    [ObservableProperty]
    public partial string? LastFolder { get; set; }

    /// <summary>True once the sign-in is actually working; shown next to the switch so it is clear it stuck.</summary>
    [ObservableProperty]
    public partial bool IsSignedIn { get; set; }

    /// <summary>How long away from iCloud, in hours, before an automatic Look for new photos tries again.</summary>
    [ObservableProperty]
    public partial int AutoFillHours { get; set; } = 6;

    /// <summary>When an automatic Look for new photos last ran, and so whether the wait above has been served out.</summary>
    [ObservableProperty]
    public partial DateTimeOffset? LastAutoCheck { get; set; }

    /// <summary>The folder the browse-only iCloud Photos page is opened on, when there is one to offer.</summary>
    [ObservableProperty]
    public partial string? LibraryFolder { get; set; }

    /// <summary>Whether the browse-only library is quietly fetched into so it can be browsed offline.</summary>
    [ObservableProperty]
    public partial bool LibraryKeepSynced { get; set; }

    /// <summary>True once the whole library has been fetched - so it can be kept up to date rather than downloaded again.</summary>
    [ObservableProperty]
    public partial bool LibraryComplete { get; set; }

    /// <summary>When the offline copy was last checked against iCloud.</summary>
    [ObservableProperty]
    public partial ICloudFetchRecord? LibraryLastSync { get; set; }

    /// <summary>Raised when someone signs out for good: the browse-only page drops the sign-in it was navigated under.</summary>
    public event EventHandler? SignedOut;

    /// <summary>Every folder a fetch was saved in, oldest first, for the dropdown to offer again.</summary>
    public IReadOnlyList<string> Folders => _folders;

    /// <summary>Every backup Keep filled is on for, with the name it was pressed under, oldest first - for Settings to list.</summary>
    public IReadOnlyList<ICloudKeptBackup> KeptFilled
    {
        get
        {
            // A fresh copy, so callers cannot see later changes to _kept or alter it.
            List<ICloudKeptBackup> list = [];
            list.AddRange(_kept.Select(pair => new ICloudKeptBackup(pair.Key, pair.Value)));
            return list.AsReadOnly();
        }
    }

    /// <summary>True when <paramref name="backupRoot"/> is on the Keep filled list.</summary>
    public bool IsKeptFilled(string backupRoot) => _kept.ContainsKey(Key(backupRoot));

    /// <summary>
    /// Gives <paramref name="backupRoot"/> a folder of its own to keep iCloud Photos in, or moves the one it has.
    /// Saves only when that changes it.
    /// </summary>
    public void SetFolderFor(string backupRoot, string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(backupRoot);
        ArgumentException.ThrowIfNullOrEmpty(folder);

        // Canonical key, so "C:\Backups\Phone\" and "c:\backups\phone" land on one entry.
        string backupKey = Key(backupRoot);
        // Canonicalised here, once, like every other folder this keeps: a folder that merely spells the same place
        // differently would otherwise fail the comparison below.
        string canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!_backupFolders.TryGetValue(backupKey, out var saved) || !string.Equals(saved, canonical, StringComparison.OrdinalIgnoreCase))
        {
            _backupFolders[backupKey] = canonical;
            Save();
            OnPropertyChanged(nameof(KeptFilled));
        }
    }

    /// <summary>
    /// A backup's own folder of copies of iCloud Photos: the folder set for it and, failing that, the one its last
    /// fetch went into. Null when nothing is there yet.
    /// </summary>
    public string? FolderFor(string backupRoot)
    {
        // A folder set with SetFolderFor wins over where the last fetch happened to go.
        return _backupFolders.TryGetValue(Key(backupRoot), out var folder)
            ? folder
            : LastFetchFor(backupRoot)?.Folder;
    }

    /// <summary>
    /// True when something needs doing without anyone watching: Keep filled is on for at least one backup, or offline
    /// browsing is keeping the library synced.
    /// </summary>
    public bool HasAutomaticWork =>
        IsEnabled && (_kept.Count > 0 || (LibraryKeepSynced && LibraryFolder is not null));

    /// <summary>
    /// Turns Keep filled on (<paramref name="name"/> given) or off for <paramref name="backupRoot"/>, and remembers which.
    /// Saved through at once rather than only at the next clean exit.
    /// </summary>
    public void KeepFilled(string backupRoot, string name, bool keep)
    {
        ArgumentException.ThrowIfNullOrEmpty(backupRoot);

        string key = Key(backupRoot);
        // Worked out before the write. Remove returns false for a backup that was not on the list,
        // so turning off an absent one saves and announces nothing.
        bool changed = keep
            ? !_kept.TryGetValue(key, out string? current) || current != name
            : _kept.Remove(key);
        if (keep)
            _kept[key] = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(key) : name;
        if (changed)
        {
            Save();
            OnPropertyChanged(nameof(KeptFilled));
            // Only a real change goes out, so an unchanged press does not make every listener check again.
            WeakReferenceMessenger.Default.Send(new ICloudSyncChanged(key));
        }
    }

    /// <summary>Remembers a folder fetched into, so it is offered from now on even if a fetch goes elsewhere afterwards.</summary>
    public void RememberFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);

        string canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!_folders.Contains(canonical, StringComparer.OrdinalIgnoreCase))
        {
            _folders.Add(canonical);
            Save();
            // Only when a fresh folder was added: announcing it unconditionally would recompute every list on every fetch.
            OnPropertyChanged(nameof(Folders));
        }
    }

    /// <summary>Tells the browse-only library that one of its folders just got new files in it - see <see cref="ICloudFetchRecorded"/>.</summary>
    public void RecordLibraryFetch(string folder)
    {
        RememberFolder(folder);
        WeakReferenceMessenger.Default.Send(new ICloudFetchRecorded(string.Empty));
    }

    /// <summary>
    /// The folders worth offering when pointing a fetch somewhere: this backup's own ones first, then everywhere any
    /// backup has been fetched into, then where the library is kept, then wherever the last fetch went.
    /// </summary>
    public IReadOnlyList<string> FoldersFor(string backupRoot)
    {
        List<string> order = [];

        string? own = FolderFor(backupRoot);
        if (own is not null)
            order.Add(own);
        ICloudFetchRecord? mine = LastFetchFor(backupRoot);
        if (mine is not null)
            order.Add(mine.Folder);
        order.AddRange(_folders);
        if (LibraryFolder is not null)
            order.Add(LibraryFolder);
        if (LastFolder is not null)
            order.Add(LastFolder);

        List<string> list = [];
        // Distinct keeps the first spelling it meets and the order above, so this backup's own
        // folder stays first. "D:\Pics" followed by "d:\pics" yields only "D:\Pics".
        list.AddRange(order.Distinct(StringComparer.OrdinalIgnoreCase));
        return list.AsReadOnly();
    }

    /// <summary>True when there is a way to sign in at all.</summary>
    public bool CanSignIn => _signIn is not null;

    /// <summary>
    /// Signs in to iCloud unless that is already done. Anyone asking while a sign-in is still under way shares its
    /// answer rather than opening a second one.
    /// </summary>
    public async Task<bool> EnsureSignedInAsync(CancellationToken cancellationToken)
    {
        if (IsSignedIn)
            return true;
        if (_signIn is null)
            return false;
        // A sign-in already on its way back is shared; one that has finished - refused or not - may be asked for again.
        var inFlight = _signingIn;
        // The first caller's cancellation token governs a shared sign-in; later callers wait on it
        // without their own token.
        if (inFlight is not null && !inFlight.IsCompleted)
            return await inFlight;
        _signingIn = SignInCoreAsync(_signIn, cancellationToken);
        return await _signingIn;
    }

    private async Task<bool> SignInCoreAsync(IICloudSignIn signIn, CancellationToken cancellationToken)
    {
        ICloudSignInResult? result = await signIn.SignInAsync(StaySignedIn, cancellationToken);
        if (result is null)
            return false;

        CloudCookies cookies = new(result.Cookies);
        // A result whose cookies are not a sign-in leaves any earlier _cookies, IsSignedIn and
        // kept file exactly as they were.
        if (!cookies.IsSignedIn)
            return false;

        _cookies = cookies;
        _userAgent = result.UserAgent;
        SessionCheckedAt = DateTimeOffset.Now;
        IsSignedIn = true;
        // Writes only when StaySignedIn is on; otherwise the sign-in lasts for this run alone.
        KeepSession();
        Log.Information("Signed in to iCloud ({Count} of Apple's cookies, kept on this PC: {Kept}).", cookies.Count, StaySignedIn);
        return true;
    }

    /// <summary>Drops the sign-in; the next time iCloud is asked for, the sign-in window opens again.</summary>
    public void ForgetSession()
    {
        _cookies = null;
        IsSignedIn = false;
        DeleteKeptSession();
    }

    /// <summary>Forgets the sign-in kept for next time - a new one is asked for on the next fetch - and the sign-in window's own with it.</summary>
    public async Task SignOutAsync()
    {
        // Cookies are dropped before SignedOut is raised, so a listener that checks IsSignedIn
        // already sees false.
        ForgetSession();
        SignedOut?.Invoke(this, EventArgs.Empty);
        if (_signIn is not null)
            await _signIn.ForgetAsync();
        // Raised after ForgetSession has already tried the delete, so the listener reads the final
        // state.
        OnPropertyChanged(nameof(HasKeptSession));
        Log.Information("Signed out of iCloud.");
    }

    /// <summary>
    /// Checks the session kept with iCloud. True when there was a session and iCloud accepted it; false - an answer
    /// rather than a problem - when there never was one or iCloud refused it, in which case it is forgotten; null when
    /// no usable answer came back, which leaves the session as it was.
    /// </summary>
    /// <param name="cancellationToken">Stops the check when whoever asked for it no longer waits.</param>
    internal async Task<bool?> RefreshSessionAsync(CancellationToken cancellationToken)
    {
        using ICloudConnection? connection = Connect();
        // No cookies in memory means there is nothing to check, which counts as a refusal rather
        // than "no answer".
        if (connection is null)
            return false;

        CloudAnswer result;
        try
        {
            result = await CloudLibrary.ValidateAsync(connection.Client, Guid.NewGuid().ToString("D"), cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Gone by the time the answer came back - may as well say nothing and leave deciding what happens next
            // to a caller that knows whether the cookies it was handed are worth keeping.
            return null;
        }
        if (result.Succeeded)
        {
            SessionCheckedAt = DateTimeOffset.Now;
            // Accepted: the kept file is rewritten from the current cookies, also clearing a
            // revoked flag if one was set.
            KeepSession();
            return true;
        }

        if (result.Problem == CloudProblem.SessionNotAccepted)
        {
            Log.Information("iCloud no longer accepts the sign-in; it was forgotten.");
            ForgetSession();
            return false;
        }

        // Anything else - no connection, an unreadable answer - leaves the session alone: it only needs forgetting
        // when iCloud itself says it is no longer good.
        return null;
    }

    /// <summary>
    /// Writes the sign-in kept for next time: <em>only</em> while "Stay signed in" is on, and only on Windows -
    /// encrypted with a key only this person's Windows sign-in can reach.
    /// </summary>
    internal void KeepSession()
    {
        // The IsWindows check also guards ProtectedData, which only runs on Windows. Elsewhere,
        // and with no cookies or "Stay signed in" off, nothing is written at all.
        if (!StaySignedIn || _cookies is not { } cookies || !OperatingSystem.IsWindows())
            return;

        // Encrypted rather than written out plain: these cookies are what signs in as this person.
        byte[]? plain = null;
        try
        {
            JsonArray items = new();
            foreach (Cookie cookie in cookies.Snapshot())
                items.Add(new JsonObject
                {
                    ["name"] = cookie.Name,
                    ["value"] = cookie.Value,
                    ["domain"] = cookie.Domain,
                    ["path"] = cookie.Path,
                    ["expires"] = cookie.Expires == DateTime.MinValue
                        ? null
                        : cookie.Expires.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                    ["secure"] = cookie.Secure,
                    ["httpOnly"] = cookie.HttpOnly,
                });
            plain = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["userAgent"] = _userAgent,
                ["cookies"] = items,
            }.ToJsonString());
            // CurrentUser scope plus SessionEntropy: Unprotect under another Windows account, or
            // with different entropy, throws CryptographicException. The restore catch handles
            // that and removes the file.
            byte[] kept = ProtectedData.Protect(plain, SessionEntropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
            // Written beside the real file and then moved over it, so an interrupted write leaves
            // the previous session file in place rather than a truncated one.
            string temporary = _sessionFile + ".tmp";
            File.WriteAllBytes(temporary, kept);
            File.Move(temporary, _sessionFile, overwrite: true);
            // Kept again after a removal that did not go through: the file just written is the one to use from now on.
            // Saved only on transitions (here and at the delete), so a file that stays put costs nothing beyond the write itself.
            if (_keptSessionRevoked)
            {
                _keptSessionRevoked = false;
                Save();
            }
            OnPropertyChanged(nameof(HasKeptSession));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Log.Warning("The iCloud sign-in could not be kept on this PC ({Kind}).", exception.GetType().Name);
        }
        finally
        {
            // The plain copy of the session is cleared as soon as it is no longer needed.
            if (plain is not null)
                CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Picks up a sign-in kept for next time, so the first fetch of the run needs neither the password nor a fresh code.</summary>
    private void RestoreKeptSession()
    {
        // A file whose earlier removal failed is never decrypted. Deletion is tried again, and the
        // flag is cleared only once the file is really gone.
        if (_keptSessionRevoked)
        {
            // An earlier removal did not go through: finish it rather than use the file.
            DeleteKeptSession();
            return;
        }
        // Off Windows the file is left alone rather than read, since it cannot be decrypted there.
        if (!File.Exists(_sessionFile) || !OperatingSystem.IsWindows())
            return;

        byte[]? decrypted = null;
        try
        {
            decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_sessionFile), SessionEntropy, DataProtectionScope.CurrentUser);
            // Decrypted data that is not a JSON object is removed like a file that will not
            // decrypt.
            var document = JsonNode.Parse(decrypted) as JsonObject;
            if (document is null)
            {
                DeleteKeptSession();
                return;
            }

            List<Cookie> cookies = [];
            var wanted = document["cookies"] as JsonArray ?? [];
            foreach (var node in wanted)
            {
                // An entry missing name, value or domain, or holding a non-string there, is
                // skipped rather than failing the whole session.
                if (node?["name"] is not JsonValue nameNode || !nameNode.TryGetValue(out string? name)
                    || node["value"] is not JsonValue valueNode || !valueNode.TryGetValue(out string? value)
                    || node["domain"] is not JsonValue domainNode || !domainNode.TryGetValue(out string? domain))
                    continue;

                try
                {
                    Cookie cookie = new(name, value,
                        node["path"] is JsonValue pathNode && pathNode.TryGetValue(out string? path) ? path : "/",
                        domain)
                    {
                        Secure = node["secure"] is JsonValue secureNode && secureNode.TryGetValue(out bool secure) && secure,
                        HttpOnly = node["httpOnly"] is JsonValue httpOnlyNode && httpOnlyNode.TryGetValue(out bool httpOnly) && httpOnly,
                    };
                    // Written in UTC with "o" (ending in Z). Reading assumes and keeps UTC, then
                    // converts to local, mirroring ToUniversalTime on the way out. An unparsable
                    // value leaves the cookie without an expiry instead of dropping it.
                    if (node["expires"] is JsonValue expiresNode && expiresNode.TryGetValue(out string? expires)
                        && DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime at))
                        cookie.Expires = at.ToLocalTime();
                    cookies.Add(cookie);
                }
                catch (CookieException)
                {
                    // One value the cookie class will not take as it was written: the rest of the session is still good.
                }
            }
            // A missing user agent becomes empty rather than failing the restore.
            string userAgent = document["userAgent"] is JsonValue agentNode && agentNode.TryGetValue(out string? agent) ? agent ?? string.Empty : string.Empty;
            // Cookies that survived parsing but no longer amount to a sign-in are treated like an
            // unreadable file: removed, not kept around.
            CloudCookies session = new(cookies);
            if (!session.IsSignedIn)
            {
                DeleteKeptSession();
                return;
            }

            _cookies = session;
            _userAgent = userAgent;
            IsSignedIn = true;
            Log.Information("Picked up the iCloud sign-in kept on this PC ({Count} of Apple's cookies).", session.Count);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Any unreadable file is removed, so the next run does not trip over it again.
            Log.Warning("A kept iCloud sign-in could not be read ({Kind}); it was removed.", exception.GetType().Name);
            DeleteKeptSession();
        }
        finally
        {
            if (decrypted is not null)
                CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    /// <summary>Removes a kept sign-in that is no longer wanted or will not decrypt any more.</summary>
    private void DeleteKeptSession()
    {
        try
        {
            File.Delete(_sessionFile);
            // Also clears a .tmp left by a write that stopped before its move. File.Delete does
            // not throw for a file that is not there.
            File.Delete(_sessionFile + ".tmp");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Still there: it is marked below so it is not used, and the next removal tries again.
            Log.Warning("The kept iCloud sign-in could not be removed from this PC yet ({Kind}); it will not be used.", exception.GetType().Name);
        }
        // Whether the file is still there after the attempt decides the flag. It is saved only
        // when the flag changes, so a failed delete is remembered across runs and the file is
        // never picked up again, while a repeat delete of nothing writes nothing.
        bool revoked = File.Exists(_sessionFile);
        if (revoked != _keptSessionRevoked)
        {
            _keptSessionRevoked = revoked;
            Save();
        }
        if (!_loading)
            OnPropertyChanged(nameof(HasKeptSession));
    }

    /// <summary>The fetch that wrote into <paramref name="backupRoot"/> last, or null if it has not been fetched into.</summary>
    public ICloudFetchRecord? LastFetchFor(string backupRoot) =>
        _fetches.TryGetValue(Key(backupRoot), out ICloudFetchRecord? record) ? record : null;

    /// <summary>Remembers the outcome of a fetch into <paramref name="backupRoot"/>, so the next one can be skipped if nothing new wants fetching.</summary>
    public void RecordFetch(string backupRoot, ICloudFetchRecord record)
    {
        ArgumentException.ThrowIfNullOrEmpty(backupRoot);
        ArgumentNullException.ThrowIfNull(record);

        _fetches[Key(backupRoot)] = record;

        // Canonical spelling, so the same folder reached by two spellings is listed once.
        string canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(record.Folder));
        if (!_folders.Contains(canonical, StringComparer.OrdinalIgnoreCase))
        {
            _folders.Add(canonical);
            OnPropertyChanged(nameof(Folders));
        }

        // One save covers both the record and any new folder. The message goes out after the
        // record is already in _fetches, so listeners calling LastFetchFor see it.
        Save();
        WeakReferenceMessenger.Default.Send(new ICloudFetchRecorded(Key(backupRoot)));
    }

    /// <summary>The same folder under one canonical spelling, so the switch in Settings and a fetch agree on what a backup is.</summary>
    public static string Key(string backupRoot) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRoot));

    /// <summary>
    /// The client for a fetch to use, built from the cookies kept from signing in - or null when there are none.
    /// Every call makes its own.
    /// </summary>
    internal ICloudConnection? Connect()
    {
        // Read once into a local, so a ForgetSession between the check and the use cannot hand
        // CloudClient a null.
        CloudCookies? cookies = _cookies;
        if (cookies is null)
            return null;

        // A factory rather than one shared handler: every caller here disposes what it was given once it is done.
        HttpMessageHandler handler = _network();
        CloudClient client = new(handler, cookies, _userAgent, TimeSpan.FromMilliseconds(250), null);
        return new(handler, client);
    }

    /// <summary>
    /// Takes over a session that was signed in elsewhere.
    /// </summary>
    /// <param name="cookies">The session cookies from the browser.</param>
    /// <param name="userAgent">The browser identity to keep asking through.</param>
    internal void UseSession(IEnumerable<Cookie> cookies, string userAgent)
    {
        _cookies = new CloudCookies(cookies);
        _userAgent = userAgent;
        IsSignedIn = _cookies.IsSignedIn;
    }

    private void Load()
    {
        // While this is set, Save returns at once and the change hooks skip their side effects.
        // Setting IsEnabled or StaySignedIn from the file therefore neither signs out nor marks
        // the choice as made, and a half-read file is never written back.
        _loading = true;
        try
        {
            // No file, or one that is not a JSON object, leaves every setting at its default.
            if (File.Exists(_preferences) && JsonNode.Parse(File.ReadAllText(_preferences)) is JsonObject document)
            {
                IsEnabled = document["enabled"] is JsonValue enabledNode && enabledNode.TryGetValue(out bool enabled) && enabled;
                _staySignedInChosen = document["staySignedInChosen"] is JsonValue chosenNode
                    && chosenNode.TryGetValue(out bool chosen) && chosen;
                _keptSessionRevoked = document["keptSessionRevoked"] is JsonValue revokedNode
                    && revokedNode.TryGetValue(out bool revoked) && revoked;
                // Until someone has chosen, the sign-in is kept.
                StaySignedIn = !_staySignedInChosen
                    || (document["staySignedIn"] is JsonValue keepNode && keepNode.TryGetValue(out bool keep) && keep);

                // Only a fully qualified path is taken back; anything else starts the run with no
                // last folder.
                LastFolder = document["lastFolder"] is JsonValue folderNode
                        && folderNode.TryGetValue(out string? lastFolder)
                        && !string.IsNullOrWhiteSpace(lastFolder)
                        && Path.IsPathFullyQualified(lastFolder)
                    ? lastFolder
                    : null;

                var fetches = document["fetches"] as JsonObject ?? [];
                foreach (var entry in fetches)
                {
                    // A relative key would be resolved by GetFullPath against the current
                    // directory, making the backup it names depend on where the program was
                    // started, so such keys are dropped.
                    if (!Path.IsPathFullyQualified(entry.Key))
                        continue;
                    ICloudFetchRecord? record = RecordOf(entry.Value);
                    if (record is not null)
                        _fetches[Key(entry.Key)] = record;
                }

                var folders = document["backupFolders"] as JsonObject ?? [];
                foreach (var entry in folders)
                {
                    if (!Path.IsPathFullyQualified(entry.Key))
                        continue;
                    if (entry.Value is JsonValue node && node.TryGetValue(out string? kept)
                        && !string.IsNullOrWhiteSpace(kept) && Path.IsPathFullyQualified(kept))
                        _backupFolders[Key(entry.Key)] = kept;
                }

                LibraryFolder = document["libraryFolder"] is JsonValue libraryFolderNode
                        && libraryFolderNode.TryGetValue(out string? libraryFolder)
                        && !string.IsNullOrWhiteSpace(libraryFolder)
                        && Path.IsPathFullyQualified(libraryFolder)
                    ? libraryFolder
                    : null;
                LibraryKeepSynced = document["libraryKeepSynced"] is JsonValue synced && synced.TryGetValue(out bool keepSynced) && keepSynced;
                LibraryComplete = document["libraryComplete"] is JsonValue complete && complete.TryGetValue(out bool isComplete) && isComplete;
                LibraryLastSync = RecordOf(document["libraryLastSync"]);

                // Anything not among AutoFillChoices in the file, e.g. 5, loads as the default of
                // 6.
                AutoFillHours = document["autoFillHours"] is JsonValue hours
                        && hours.TryGetValue(out int wanted)
                        && AutoFillChoices.Contains(wanted)
                    ? wanted
                    : 6;
                LastAutoCheck = document["lastAutoCheck"] is JsonValue checkNode
                        && checkNode.TryGetValue(out string? when)
                        && DateTimeOffset.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed)
                    ? parsed
                    : null;

                var folderList = document["folders"] as JsonArray ?? [];
                foreach (var node in folderList)
                {
                    // Duplicates and relative paths in the stored list are dropped.
                    if (node is JsonValue value && value.TryGetValue(out string? folder)
                        && !string.IsNullOrWhiteSpace(folder)
                        && Path.IsPathFullyQualified(folder)
                        && !_folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                        _folders.Add(folder);
                }

                var backupsFilled = document["keepFilled"] as JsonObject ?? [];
                foreach (var entry in backupsFilled)
                {
                    if (!Path.IsPathFullyQualified(entry.Key))
                        continue;
                    // A blank stored name gets the same last-segment fallback as KeepFilled gives
                    // it.
                    if (entry.Value is JsonValue node && node.TryGetValue(out string? name))
                        _kept[Key(entry.Key)] = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(entry.Key) : name;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Starting without them this run is still right: a fetch will come after the switch, and the folder is the person's to
            // choose again rather than something that was ever decided for them.
        }
        finally
        {
            _loading = false;
        }
    }

    private void Save()
    {
        if (_loading)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_preferences)!);
            string temporary = _preferences + ".tmp";

            JsonObject fetches = new();
            foreach (var (folder, record) in _fetches)
                fetches[folder] = NodeOf(record);

            JsonObject filled = new();
            foreach (var (folder, name) in _kept)
                filled[folder] = name;

            JsonObject placements = new();
            foreach (var (root, folder) in _backupFolders)
                placements[root] = folder;

            JsonArray folders = new();
            foreach (var folder in _folders)
                folders.Add(folder);

            File.WriteAllText(temporary, new JsonObject
            {
                ["enabled"] = IsEnabled,
                ["staySignedIn"] = StaySignedIn,
                ["staySignedInChosen"] = _staySignedInChosen,
                ["keptSessionRevoked"] = _keptSessionRevoked,
                ["lastFolder"] = LastFolder,
                ["fetches"] = fetches,
                ["folders"] = folders,
                ["autoFillHours"] = AutoFillHours,
                ["lastAutoCheck"] = LastAutoCheck?.ToString("o", CultureInfo.InvariantCulture),
                ["keepFilled"] = filled,
                ["backupFolders"] = placements,
                ["libraryFolder"] = LibraryFolder,
                ["libraryKeepSynced"] = LibraryKeepSynced,
                ["libraryComplete"] = LibraryComplete,
                ["libraryLastSync"] = LibraryLastSync is { } syncedAt ? NodeOf(syncedAt) : null,
            }.ToJsonString());
            // Same write-then-move as the session file, so a stopped save leaves the previous
            // preferences whole.
            File.Move(temporary, _preferences, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A record of past fetches, nothing more: if it cannot be saved, the next run simply asks first.
        }
    }

    /// <summary>
    /// "o" round-trips with the invariant parse in RecordOf, offset included.
    /// </summary>
    private static JsonObject NodeOf(ICloudFetchRecord record) => new()
    {
        ["folder"] = record.Folder,
        ["originals"] = record.Originals,
        ["when"] = record.When.ToString("o", CultureInfo.InvariantCulture),
    };

    private static ICloudFetchRecord? RecordOf(JsonNode? node)
    {
        // Any field missing or unparsable drops the whole record, so a partial record is never
        // acted on.
        if (node?["folder"] is not JsonValue folderNode || !folderNode.TryGetValue(out string? folder) || string.IsNullOrWhiteSpace(folder)
            || node["originals"] is not JsonValue countNode || !countNode.TryGetValue(out int count)
            || node["when"] is not JsonValue whenNode || !whenNode.TryGetValue(out string? when)
            || !DateTimeOffset.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset at))
            return null;

        return new(folder, count, at);
    }

    /// <summary>Switching it off forgets the sign-in at once: the point was that it is not kept for every run.</summary>
    partial void OnIsEnabledChanged(bool value)
    {
        Save();
        // Not during Load, and not awaited: the property setter cannot wait for the sign-out.
        if (!value && !_loading)
            _ = SignOutAsync();
    }

    /// <summary>Saved at once: the next backup - which can start while Settings is still open - is what this is for.</summary>
    partial void OnStaySignedInChanged(bool value)
    {
        if (_loading)
            return;
        // Any change made after loading counts as a choice, so later loads honour "staySignedIn"
        // from then on.
        _staySignedInChosen = true;
        Save();

        if (value)
        {
            // A sign-in already made this run is kept at once rather than waiting for the next one.
            KeepSession();
        }
        else
        {
            DeleteKeptSession();
            if (_signIn is not null)
                _ = _signIn.ForgetAsync();
        }
    }

    partial void OnLastFolderChanged(string? value)
    {
        Save();
    }

    partial void OnAutoFillHoursChanged(int value)
    {
        // A value outside AutoFillChoices, e.g. 48, is replaced by 6. That re-enters this handler
        // with a valid value, which does the saving, so the rejected value is never written.
        if (!AutoFillChoices.Contains(value))
        {
            AutoFillHours = 6;
            return;
        }
        Save();
    }

    partial void OnLastAutoCheckChanged(DateTimeOffset? value)
    {
        Save();
    }

    partial void OnLibraryFolderChanged(string? oldValue, string? newValue)
    {
        // A different place means a fresh full pass there, since "complete" only ever meant complete for the folder it was
        // done to - and says so at once.
        if (!_loading && !string.Equals(oldValue, newValue, StringComparison.OrdinalIgnoreCase))
            LibraryComplete = false;
        Save();
    }

    partial void OnLibraryKeepSyncedChanged(bool value)
    {
        Save();
    }

    partial void OnLibraryCompleteChanged(bool value)
    {
        Save();
    }

    partial void OnLibraryLastSyncChanged(ICloudFetchRecord? value)
    {
        Save();
    }

    /// <summary>How long away from iCloud, in hours, to try again. One day at the longest.</summary>
    public static IReadOnlyList<int> AutoFillChoices { get; } = [1, 3, 6, 12, 24];
}
