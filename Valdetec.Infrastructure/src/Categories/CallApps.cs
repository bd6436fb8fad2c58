using System.Buffers;
using Valdetec.Core.Backups;

namespace Valdetec.Infrastructure.Categories;

/// <summary>Maps the bundle identifier a call record names to the application that placed the call.</summary>
internal static class CallApps
{
    /// <summary>
    /// <para>The length of the team identifier that may prefix a bundle identifier, ten upper-case characters
    /// followed by a separating full stop.</para>
    /// </summary>
    private const int TeamPrefixLength = 10;

    /// <summary>
    /// <para>Stands for an Apple team identifier, ten upper-case letters and digits.</para>
    /// </summary>
    private static readonly SearchValues<char> TeamCharacters = SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".AsSpan());

    /// <summary>
    /// <para>Names the applications a backup matches to a bundle identifier by its own table, each keyed by the
    /// bundle identifier an iPhone places calls for.</para>
    /// </summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["net.whatsapp.WhatsApp"] = "WhatsApp",
        ["net.whatsapp.WhatsAppSMB"] = "WhatsApp Business",
        ["com.microsoft.skype.teams"] = "Microsoft Teams",
        ["com.skype.skype"] = "Skype",
        ["com.skype.SkypeForiPad"] = "Skype",
        ["org.whispersystems.signal"] = "Signal",
        ["com.viber"] = "Viber",
        ["jp.naver.line"] = "LINE",
        ["us.zoom.videomeetings"] = "Zoom",
        ["com.google.Duo"] = "Google Meet",
        ["com.google.meetings"] = "Google Meet",
        ["com.google.hangouts"] = "Hangouts",
        ["com.google.GVDialer"] = "Google Voice",
        ["com.hammerandchisel.discord"] = "Discord",
        ["com.tinyspeck.chatlyio"] = "Slack",
        ["com.tencent.xin"] = "WeChat",
        ["com.iwilab.KakaoTalk"] = "KakaoTalk",
        ["com.toyopagroup.picaboo"] = "Snapchat",
        ["com.burbn.instagram"] = "Instagram",
        ["com.facebook.Messenger"] = "Messenger",
        ["com.facebook.Facebook"] = "Facebook",
        ["ph.telegra.Telegraph"] = "Telegram",
        ["ch.threema.iapp"] = "Threema",
        ["com.wearezeta.zclient.ios"] = "Wire",
        ["imoimiphone"] = "imo",
        ["com.cisco.webex.meetings"] = "Webex",
        ["com.amazon.echo"] = "Amazon Alexa"
    };

    /// <summary>Names the applications whose bundle identifier a product of theirs carries, in order.</summary>
    private static readonly (string, string)[] Contained =
    [
        ("WhatsAppSMB", "WhatsApp Business"),
        ("whatsapp", "WhatsApp"),
        ("skype.teams", "Microsoft Teams"),
        ("skype", "Skype"),
        ("facebook.Messenger", "Messenger"),
        ("telegra", "Telegram"),
        ("viber", "Viber"),
        ("signal", "Signal"),
        ("instagram", "Instagram")
    ];

    /// <summary>
    /// <para>Returns the bundle identifier a team-prefixed service carries after its prefix, the service itself
    /// whenever it is not prefixed.</para>
    /// </summary>
    /// <param name="service">The bundle identifier the record names, possibly prefixed by its team.</param>
    internal static string BundleId(string service)
    {
        ArgumentNullException.ThrowIfNull(service);

        // A prefix counts only if the first ten characters are all upper-case letters or digits
        // and a full stop follows them. The length must exceed eleven so that an identifier
        // remains after it: "ABCDE12345.com.viber" gives "com.viber", while "abcde12345.com.viber"
        // or a bare "ABCDE12345." is returned whole.
        return service.Length > 11 && service[TeamPrefixLength] == '.' && !service.AsSpan(0, TeamPrefixLength).ContainsAnyExcept(TeamCharacters)
            ? service[11..]
            : service;
    }

    /// <summary>
    /// <para>Returns the name of the application that placed a call, or <see langword="null"/> whenever a
    /// bundle identifier names none.</para>
    /// </summary>
    /// <param name="service">The bundle identifier within the record's service.</param>
    /// <param name="apps">Names the installations of the application the snapshot bears.</param>
    internal static string? Name(string service, InstalledAppCatalog? apps)
    {
        var bundle = BundleId(service);

        // Lookups ignore case, so "COM.VIBER" finds Viber.
        if (Known.TryGetValue(bundle, out var known))
        {
            return known;
        }

        // The full stop appended to the key means an extension such as "com.viber.share" matches
        // Viber, but "com.viberx" does not.
        foreach (var (identifier, name) in Known)
        {
            if (bundle.StartsWith($"{identifier}.", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        // An installed app's own display name outranks the substring guesses below. A name that is
        // empty or only whitespace is skipped, and a kept one is trimmed.
        if (apps?.Find(bundle) is { DisplayName: { Length: > 0 } display } && !string.IsNullOrWhiteSpace(display))
        {
            return display.Trim();
        }

        // Order matters because the first hit wins. "WhatsAppSMB" must come before "whatsapp",
        // which would also match the Business identifier. "skype.teams" must likewise come before
        // "skype".
        foreach (var (text, name) in Contained)
        {
            if (bundle.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        // A record whose identifier matches nothing here yields null rather than a guessed name.
        return null;
    }
}
