/*
 * Holds a list of per-messenger presentation profiles and picks one for a given app, app version
 * and iOS version. Select keeps the profiles for that app whose version bounds contain the
 * supplied versions, and prefers the one with the most bounds set. When a product type is given,
 * it then swaps in a device-specific viewport. Version strings are compared numerically,
 * dot-separated part by part, and any non-digit tail in a part is ignored. When no list is
 * supplied, a built-in set is used; each built-in profile is produced by local factory helpers
 * that share one viewport, font stack and renderer set.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Profiles is set only in the constructor and never replaced, so every Select call on one instance
/// works over the same list.
/// </summary>
public sealed class AppExperienceProfileRegistry
{
    /// <summary>
    /// A supplied sequence is copied into a list once, here, so later changes to the source
    /// sequence are not seen. An empty sequence is kept as an empty list rather than falling back
    /// to the built-ins, and every Select call on it then throws.
    /// </summary>
    public AppExperienceProfileRegistry(IEnumerable<AppExperienceProfile>? profiles = null) =>
        Profiles = profiles is not null ? profiles.ToList().AsReadOnly() : BuiltInProfiles();

    /// <summary>
    /// List order is significant: when two matching profiles have equal specificity, the one that
    /// appears first wins.
    /// </summary>
    public IReadOnlyList<AppExperienceProfile> Profiles { get; }

    /// <summary>
    /// Returns the best match or throws InvalidOperationException. A null appVersion or iosVersion
    /// still matches profiles with no bound on that dimension, but excludes any profile that sets a
    /// bound there. productType and modelName only affect the viewport, never which profile is
    /// chosen.
    /// </summary>
    public AppExperienceProfile Select(
        MessengerAppId app,
        string? appVersion,
        string? iosVersion,
        string? productType = null,
        string? modelName = null)
    {
        // The app filter runs first and each version filter narrows further. For example, with
        // Telegram and iOS "18.1", telegram-ios18 (minimum "18") compares [18,1] with [18] and
        // passes; telegram-legacy (maximum "17.99") compares [18,1] with [17,99] and fails.
        // OrderByDescending is a stable sort, so profiles with equal specificity keep their list
        // order and FirstOrDefault takes the earliest one.
        var profile = Profiles
            .Where(profile => profile.App == app)
            .Where(profile => InRange(appVersion, profile.MinimumAppVersion, profile.MaximumAppVersion))
            .Where(profile => InRange(iosVersion, profile.MinimumIosVersion, profile.MaximumIosVersion))
            .OrderByDescending(ProfileSpecificity)
            .FirstOrDefault();

        // The with expression produces a new profile value carrying the replaced viewport, so the
        // stored profile in Profiles is left as it was. DeviceLogicalViewports.Select receives the
        // product type, the profile's own viewport and the model name.
        return profile is null
            ? throw new InvalidOperationException($"No experience profile matches {app}.")
            : productType is null
                ? profile
                : profile with { Viewport = DeviceLogicalViewports.Select(productType, profile.Viewport, modelName) };
    }

    /// <summary>
    /// Counts how many of the four version bounds are set, giving a score from 0 to 4. A profile
    /// bounded by a minimum iOS version alone scores 1 and beats an unbounded profile for the same
    /// app scoring 0, so a narrower match takes precedence over a catch-all. Built-in profiles
    /// never set app-version bounds, so for them only the iOS bounds count.
    /// </summary>
    private static int ProfileSpecificity(AppExperienceProfile profile) =>
        (profile.MinimumAppVersion is null ? 0 : 1) + (profile.MaximumAppVersion is null ? 0 : 1) + (profile.MinimumIosVersion is null ? 0 : 1) + (profile.MaximumIosVersion is null ? 0 : 1);

    /// <summary>
    /// Both bounds are inclusive, and a null bound leaves that side open.
    /// </summary>
    private static bool InRange(string? actual, string? minimum, string? maximum)
    {
        // A fully open range accepts anything, including a null version, so unbounded profiles
        // match even when the caller knows no version.
        if (minimum is null && maximum is null) return true;
        // Once any bound exists, an unknown version cannot be placed in the range and is rejected.
        if (actual is null) return false;
        // The actual version is parsed once and reused against both bounds.
        var value = VersionParts(actual);
        return (minimum is null || Compare(value, VersionParts(minimum)) >= 0)
            && (maximum is null || Compare(value, VersionParts(maximum)) <= 0);
    }

    /// <summary>
    /// Splits on '.' and reads each part's leading ASCII digits; anything after the first non-digit
    /// is dropped. For example, "18b2" gives 18, "beta" gives 0, an empty part such as the trailing
    /// one in "18." gives 0, and a digit run too large for int fails TryParse and also gives 0. The
    /// result therefore never throws and always has at least one element.
    /// </summary>
    private static int[] VersionParts(string value) => value.Split('.').Select(part =>
    {
        // index ends at the first non-digit, so part[0..index) is the leading digit run.
        var index = 0;
        while (index < part.Length && char.IsAsciiDigit(part[index])) index++;
        // NumberStyles.None with the invariant culture accepts only plain digits, which is exactly
        // what the loop above isolated. The index > 0 check sends parts with no leading digit
        // straight to 0.
        return index > 0 && int.TryParse(part.AsSpan(0, index), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }).ToArray();

    /// <summary>
    /// Returns a negative, zero or positive value in the manner of CompareTo, comparing element by
    /// element from the left. The first unequal part decides the result.
    /// </summary>
    private static int Compare(int[] left, int[] right)
    {
        // Runs to the longer array's length. ElementAtOrDefault supplies 0 for the missing parts
        // of the shorter one, so "18" equals "18.0" and "18.0.0". For example, [17,5] against
        // [17,99] ties on 17, then 5 < 99 gives a negative result.
        for (var index = 0; index < Math.Max(left.Length, right.Length); index++)
        {
            var result = left.ElementAtOrDefault(index).CompareTo(right.ElementAtOrDefault(index));
            // Earlier parts dominate, so [18,0] is greater than [17,99] regardless of the later
            // parts.
            if (result != 0) return result;
        }
        return 0;
    }

    /// <summary>
    /// A set holding every TimelineEventKind value, built once when the type is initialised and
    /// shared by reference by all built-in profiles. It is used whenever P is called without a
    /// renderers argument.
    /// </summary>
    private static readonly IReadOnlySet<TimelineEventKind> StandardRenderers =
        new HashSet<TimelineEventKind>(Enum.GetValues<TimelineEventKind>());

    /// <summary>
    /// Builds a fresh list on each call, so every registry constructed without profiles gets its
    /// own list instance, although the shared renderer set is the same object.
    /// </summary>
    private static IReadOnlyList<AppExperienceProfile> BuiltInProfiles()
    {
        // Classic and Square fix every ChatListExperience argument except the row value and, for
        // Classic, the two optional flags. They differ in avatar shape (circle versus rounded
        // square) and in the second numeric argument. Square always passes false for both trailing
        // flags.
        static ChatListExperience Classic(double row, bool presence = false, bool media = false) =>
            new(row, 52, ExperienceAvatarShape.Circle, true, true, presence, media);
        static ChatListExperience Square(double row) =>
            new(row, 48, ExperienceAvatarShape.RoundedSquare, true, true, false, false);
        // Incoming and outgoing text default to white, the radius to 18 and tails to on, while
        // avatars and time-inside default to off. The sixth constructor argument is fixed at 12
        // for every profile.
        static BubbleExperience Bubbles(
            string incoming, string outgoing, string incomingText = "#FFFFFF", string outgoingText = "#FFFFFF",
            double radius = 18, bool tails = true, bool avatars = false, bool timeInside = false) =>
            new(incoming, outgoing, incomingText, outgoingText, radius, 12, tails, avatars, timeInside);

        // Every built-in profile gets null app-version bounds, the same LogicalViewport and font
        // stack with size 17, InboxPresent true and ConversationPresent false. Only the iOS bounds
        // come from the caller. The CSS class is "messenger-" + id, and the interpolated rule uses
        // doubled braces for literal braces. For id "line-ios", surface "#000000" and accent
        // "#06C755", this yields ".messenger-line-ios{--surface:#000000;--accent:#06C755;}". When
        // inboxFilters is omitted, the filter list is ["All"].
        static AppExperienceProfile P(
            string id, MessengerAppId app, string name, ExperienceHeaderAlignment header,
            string surface, string accent, ChatListExperience list, BubbleExperience bubbles,
            IReadOnlyList<string> tabs, ExperienceTheme theme = ExperienceTheme.Original,
            IReadOnlySet<TimelineEventKind>? renderers = null,
            string? minIos = null, string? maxIos = null,
            string inboxTitle = "Chats", string searchPlaceholder = "Search", string composerPlaceholder = "Message",
            string backLabel = "Chats", string activeInboxTab = "Chats", string headerActionGlyph = "+",
            IReadOnlyList<string>? inboxFilters = null) => new(
            id, app, name, null, null, minIos, maxIos, new LogicalViewport(393, 852, 59, 34),
            header, "Inter, Segoe UI, sans-serif", 17, surface, accent, list, bubbles, tabs,
            renderers ?? StandardRenderers, theme, "messenger-" + id,
            $".messenger-{id}{{--surface:{surface};--accent:{accent};}}",
            InboxPresent: true, ConversationPresent: false,
            InboxTitle: inboxTitle, SearchPlaceholder: searchPlaceholder, ComposerPlaceholder: composerPlaceholder,
            BackLabel: backLabel, ActiveInboxTab: activeInboxTab, HeaderActionGlyph: headerActionGlyph,
            InboxFilters: inboxFilters ?? ["All"]);

        // dark is the default surface and grey the default incoming bubble colour for most entries
        // below. Profiles that use other colours pass literals instead.
        var dark = "#000000";
        var grey = "#2C2C2E";
        // Each app has exactly one entry here except Telegram, which has two split on the iOS
        // version. telegram-ios18 takes "18" and above, and telegram-legacy takes up to "17.99".
        // So iOS "17.4" selects the legacy profile, "18.0" selects the iOS 18 profile, and a null
        // iOS version matches neither, making Select throw for Telegram. All other built-ins have
        // no bounds, score 0 and match any version, including null.
        return
        [
            P("apple-messages", MessengerAppId.AppleMessages, "Messages", ExperienceHeaderAlignment.Centered, dark, "#0A84FF",
                Classic(72), Bubbles(grey, "#0A84FF", radius: 18), ["Messages"], inboxTitle: "Messages",
                searchPlaceholder: "Search", composerPlaceholder: "iMessage", backLabel: "Messages", activeInboxTab: "Messages", headerActionGlyph: "✎",
                inboxFilters: ["All", "Unread"]),
            P("whatsapp-ios", MessengerAppId.WhatsApp, "WhatsApp", ExperienceHeaderAlignment.Centered, dark, "#25D366",
                Classic(76, true), Bubbles("#1F2C34", "#005C4B", radius: 18, timeInside: true),
                ["Updates", "Calls", "Communities", "Chats", "Settings"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("wechat-ios", MessengerAppId.WeChat, "WeChat", ExperienceHeaderAlignment.Centered, "#111111", "#07C160",
                Square(72), Bubbles(grey, "#95EC69", "#FFFFFF", "#111111", 6, avatars: true), ["Chats", "Contacts", "Discover", "Me"], inboxTitle: "WeChat",
                searchPlaceholder: "Search", composerPlaceholder: "Send a message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Groups"]),
            P("telegram-ios18", MessengerAppId.Telegram, "Telegram", ExperienceHeaderAlignment.Centered, dark, "#2AABEE",
                Classic(76), Bubbles("#1C1C1E", "#2B5278", timeInside: true), ["Contacts", "Calls", "Chats", "Settings"],
                minIos: "18", inboxTitle: "Chats", searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("telegram-legacy", MessengerAppId.Telegram, "Telegram", ExperienceHeaderAlignment.Centered, "#FFFFFF", "#168ACD",
                Classic(72), Bubbles("#E9E9EB", "#2B7BB9", "#111111", timeInside: true), ["Contacts", "Calls", "Chats", "Settings"],
                maxIos: "17.99", inboxTitle: "Chats", searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("kakaotalk-ios", MessengerAppId.KakaoTalk, "KakaoTalk", ExperienceHeaderAlignment.Leading, dark, "#FEE500",
                Classic(76), Bubbles(grey, "#FEE500", "#FFFFFF", "#111111", 8, avatars: true), ["Friends", "Chats", "Calls", "More"],
                inboxTitle: "Chats", searchPlaceholder: "Search", composerPlaceholder: "Enter a message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "⚙",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("messenger-ios", MessengerAppId.FacebookMessenger, "Messenger", ExperienceHeaderAlignment.Leading, dark, "#0A7CFF",
                Classic(82, presence: true, media: true), Bubbles("#303030", "#0A7CFF"),
                ["Chats", "People", "Notifications", "Menu"], renderers: StandardRenderers,
                inboxTitle: "messenger", searchPlaceholder: "Search Messenger", composerPlaceholder: "Aa", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All", "Groups"]),
            P("instagram-direct-ios", MessengerAppId.Instagram, "Instagram Direct", ExperienceHeaderAlignment.Centered, dark, "#C13584",
                Classic(78, true, true), Bubbles("#262626", "#7B2CFF"), ["Chats", "Requests", "Camera"], inboxTitle: "Messages",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All", "Unread"]),
            P("discord-ios", MessengerAppId.Discord, "Discord", ExperienceHeaderAlignment.Leading, "#111214", "#5865F2",
                Classic(64, presence: true), Bubbles("#1E1F22", "#313338", radius: 4, tails: false, avatars: true),
                ["Servers", "Messages", "Notifications", "You"], renderers: StandardRenderers,
                inboxTitle: "Messages", searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Messages", headerActionGlyph: "⌕",
                inboxFilters: ["All"]),
            P("line-ios", MessengerAppId.Line, "LINE", ExperienceHeaderAlignment.Leading, dark, "#06C755",
                Square(74), Bubbles(grey, "#06C755"), ["Home", "Chats", "VOOM", "Wallet"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("viber-ios", MessengerAppId.Viber, "Viber", ExperienceHeaderAlignment.Centered, dark, "#7360F2",
                Classic(74), Bubbles("#262626", "#7360F2"), ["Chats", "Calls", "More"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All", "Groups"]),
            P("snapchat-ios", MessengerAppId.Snapchat, "Snapchat", ExperienceHeaderAlignment.Centered, dark, "#FFFC00",
                Square(70), Bubbles("#202124", "#FFFC00", "#FFFFFF", "#111111", 12), ["Map", "Chat", "Camera", "Stories", "Spotlight"],
                inboxTitle: "Chat", searchPlaceholder: "Search", composerPlaceholder: "Send a Chat", backLabel: "Chat", activeInboxTab: "Chat", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread"]),
            P("qq-ios", MessengerAppId.QQ, "QQ", ExperienceHeaderAlignment.Centered, dark, "#12B7F5",
                Classic(76), Bubbles(grey, "#12B7F5"), ["Messages", "Contacts", "Dynamic"], inboxTitle: "Messages",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Messages", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("zalo-ios", MessengerAppId.Zalo, "Zalo", ExperienceHeaderAlignment.Leading, dark, "#0068FF",
                Classic(76, true), Bubbles(grey, "#0068FF"), ["Messages", "Contacts", "Explore", "Me"], inboxTitle: "Messages",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Messages", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("imo-ios", MessengerAppId.Imo, "imo", ExperienceHeaderAlignment.Centered, dark, "#31A9E1",
                Classic(76, true), Bubbles("#28282A", "#31A9E1"), ["Chats", "Contacts", "Calls", "Profile"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("threema-ios", MessengerAppId.Threema, "Threema", ExperienceHeaderAlignment.Centered, dark, "#3FB34F",
                Classic(74), Bubbles(grey, "#3FB34F"), ["Chats", "Contacts", "My Profile", "Settings"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("wire-ios", MessengerAppId.Wire, "Wire", ExperienceHeaderAlignment.Centered, dark, "#2391D3",
                Classic(74), Bubbles(grey, "#2391D3"), ["Conversations", "Archive", "Contacts"], inboxTitle: "Conversations",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Conversations", activeInboxTab: "Conversations", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread"]),
            P("session-ios", MessengerAppId.Session, "Session", ExperienceHeaderAlignment.Centered, "#0A0A0A", "#00F782",
                Classic(74), Bubbles("#242424", "#00A86B"), ["Messages", "Contacts", "Settings"], inboxTitle: "Messages",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Messages", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("elementx-ios", MessengerAppId.ElementX, "Element", ExperienceHeaderAlignment.Leading, "#0F1115", "#0DBD8B",
                Square(72), Bubbles("#25262B", "#0DBD8B", "#FFFFFF", "#071A13", 12, avatars: true), ["Home", "Spaces", "People", "Settings"], inboxTitle: "Home",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Home", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Rooms"]),
            P("simplex-ios", MessengerAppId.SimpleX, "SimpleX", ExperienceHeaderAlignment.Centered, dark, "#F7931A",
                Classic(74), Bubbles(grey, "#F7931A", "#FFFFFF", "#111111"), ["Chats", "Contacts", "Settings"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("bip-ios", MessengerAppId.BiP, "BiP", ExperienceHeaderAlignment.Centered, dark, "#02A7E1",
                Classic(76, true), Bubbles(grey, "#02A7E1"), ["Chats", "Calls", "Discover", "More"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("botim-ios", MessengerAppId.Botim, "BOTIM", ExperienceHeaderAlignment.Centered, dark, "#00AEEF",
                Classic(76, true), Bubbles(grey, "#00AEEF"), ["Chats", "Calls", "Contacts", "Me"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("tamtam-ios", MessengerAppId.TamTam, "TamTam", ExperienceHeaderAlignment.Centered, dark, "#FF9500",
                Classic(76), Bubbles(grey, "#FF9500", "#FFFFFF", "#111111"), ["Chats", "Contacts", "Calls", "Settings"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread"]),
            P("yandex-messenger-ios", MessengerAppId.YandexMessenger, "Yandex Messenger", ExperienceHeaderAlignment.Leading, dark, "#FFCC00",
                Classic(74), Bubbles(grey, "#FFCC00", "#FFFFFF", "#111111"), ["Chats", "Contacts", "Settings"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("groupme-ios", MessengerAppId.GroupMe, "GroupMe", ExperienceHeaderAlignment.Leading, dark, "#00AFF0",
                Classic(78, media: true), Bubbles("#29292C", "#00AFF0"), ["Chats", "Calendar", "Profile"], inboxTitle: "Chats",
                searchPlaceholder: "Search chats", composerPlaceholder: "Send a message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("band-ios", MessengerAppId.Band, "BAND", ExperienceHeaderAlignment.Leading, "#0F1112", "#00C73C",
                Square(76), Bubbles("#292B2D", "#00A83A", "#FFFFFF", "#FFFFFF", 10, avatars: true), ["Home", "Bands", "Chat", "More"],
                inboxTitle: "Chat", searchPlaceholder: "Search", composerPlaceholder: "Write a message", backLabel: "Chat", activeInboxTab: "Chat", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Bands"]),
            P("justalk-ios", MessengerAppId.JusTalk, "JusTalk", ExperienceHeaderAlignment.Centered, dark, "#FF6B35",
                Classic(76, true), Bubbles(grey, "#FF6B35"), ["Calls", "Chats", "Moments", "Me"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("whatsapp-business-ios", MessengerAppId.WhatsAppBusiness, "WhatsApp Business", ExperienceHeaderAlignment.Centered, dark, "#128C7E",
                Classic(76, true), Bubbles("#1F2C34", "#005C4B", timeInside: true), ["Updates", "Calls", "Tools", "Chats", "Settings"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("chatgpt-ios", MessengerAppId.ChatGpt, "ChatGPT", ExperienceHeaderAlignment.Leading, dark, "#10A37F",
                Classic(64),
                Bubbles("#000000", "#2F2F2F", tails: false, timeInside: false), ["Chats"], inboxTitle: "ChatGPT",
                searchPlaceholder: "Search chats", composerPlaceholder: "Ask anything", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎", inboxFilters: ["All"]),
            P("claude-ios", MessengerAppId.Claude, "Claude", ExperienceHeaderAlignment.Leading, "#1F1E1D", "#D97757",
                Classic(64),
                Bubbles("#1F1E1D", "#393937", tails: false, timeInside: false), ["Chats"], inboxTitle: "Chats",
                searchPlaceholder: "Search chats", composerPlaceholder: "Chat with Claude", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎", inboxFilters: ["All"]),
            P("tiktok-ios", MessengerAppId.TikTok, "TikTok", ExperienceHeaderAlignment.Centered, dark, "#FE2C55",
                Classic(72), Bubbles("#2F2F2F", "#FE2C55"), ["Home", "Friends", "Inbox", "Profile"], inboxTitle: "Inbox",
                searchPlaceholder: "Search", composerPlaceholder: "Send a message", backLabel: "Inbox", activeInboxTab: "Inbox", headerActionGlyph: "+",
                inboxFilters: ["All"]),
            P("slack-ios", MessengerAppId.Slack, "Slack", ExperienceHeaderAlignment.Leading, "#1A1D21", "#611F69",
                Square(64), Bubbles("#1A1D21", "#222529", radius: 4, tails: false, avatars: true), ["Home", "DMs", "Activity", "More"],
                renderers: StandardRenderers, inboxTitle: "Home",
                searchPlaceholder: "Jump to or search", composerPlaceholder: "Message", backLabel: "Home", activeInboxTab: "Home", headerActionGlyph: "✎",
                inboxFilters: ["All", "Unread"]),
            P("deepseek-ios", MessengerAppId.DeepSeek, "DeepSeek", ExperienceHeaderAlignment.Leading, "#141414", "#4D6BFE",
                Classic(64),
                Bubbles("#141414", "#2A2D36", tails: false, timeInside: false), ["Chats"], inboxTitle: "DeepSeek",
                searchPlaceholder: "Search chats", composerPlaceholder: "Message DeepSeek", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "✎",
                inboxFilters: ["All"]),
            P("reddit-chat-ios", MessengerAppId.RedditChat, "Reddit", ExperienceHeaderAlignment.Centered, "#0E1113", "#FF4500",
                Classic(72), Bubbles("#2A3236", "#115BCA"), ["Home", "Communities", "Create", "Chat", "Inbox"], inboxTitle: "Chat",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chat", activeInboxTab: "Chat", headerActionGlyph: "+",
                inboxFilters: ["All"]),
            P("hellotalk-ios", MessengerAppId.HelloTalk, "HelloTalk", ExperienceHeaderAlignment.Leading, dark, "#1CA0F2",
                Classic(76), Bubbles(grey, "#1769C2"), ["Chats", "Connect", "Moments", "Me"], inboxTitle: "Chats",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Chats", activeInboxTab: "Chats", headerActionGlyph: "+",
                inboxFilters: ["All", "Unread", "Groups"]),
            P("xiaohongshu-ios", MessengerAppId.Xiaohongshu, "Xiaohongshu", ExperienceHeaderAlignment.Centered, dark, "#FF2442",
                Classic(72), Bubbles(grey, "#D1203B"), ["Home", "Shop", "Messages", "Me"], inboxTitle: "Messages",
                searchPlaceholder: "Search", composerPlaceholder: "Message", backLabel: "Messages", activeInboxTab: "Messages", headerActionGlyph: "+",
                inboxFilters: ["All"])
        ];
    }
}
