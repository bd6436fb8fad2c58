/*
 * Picks the six chat colours used to draw a messenger conversation for a given app and theme. Apps
 * with an entry in the authored table get its fixed light or dark look. Every other app, and any
 * theme other than Light or Dark, gets a look built from the profile's own bubble and surface
 * colours. In Dark theme, IsLight decides whether the profile's incoming bubble is bright enough
 * that it must be swapped for a dark fallback.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The colours of one chat presentation: surface, wallpaper and both bubble kinds.
/// </summary>
public sealed record MessengerLook(
    string Surface,
    string Wallpaper,
    string IncomingBubble,
    string IncomingText,
    string OutgoingBubble,
    string OutgoingText);

public static class MessengerLooks
{
    // Fallback incoming bubbles: a light grey on white, and a dark grey on
    // black when the profile's own incoming colour is too light.
    private const string PlainLightIncoming = "#E9E9EB";
    private const string PlainDarkIncoming = "#2C2C2E";

    /// <summary>
    /// Each value pairs a Light look with a Dark look, with arguments in record order: surface,
    /// wallpaper, incoming bubble and text, outgoing bubble and text.
    /// </summary>
    private static readonly Dictionary<MessengerAppId, (MessengerLook Light, MessengerLook Dark)> Authored = new()
    {
        // WhatsApp (1) and WhatsApp Business (26) share their palette
        // and wallpapers.
        [MessengerAppId.WhatsApp] = WhatsApp(),
        [MessengerAppId.WhatsAppBusiness] = WhatsApp(),

        [MessengerAppId.Telegram] = new(
            new("#FFFFFF", "#C9DCB4", "#FFFFFF", "#000000", "#EEFFDE", "#000000"),
            new("#17212B", "#0E1621", "#182533", "#FFFFFF", "#2B5278", "#FFFFFF")),

        [MessengerAppId.Viber] = new(
            new("#FFFFFF", "#EDEDED", "#FFFFFF", "#191919", "#95EC69", "#191919"),
            new("#191919", "#111111", "#2C2C2C", "#E5E5E5", "#3EB575", "#111111")),
        [MessengerAppId.LinePersonal] = new(
            new("#FFFFFF", "#8CABD8", "#FFFFFF", "#111111", "#8DE055", "#111111"),
            new("#111111", "#1B1D22", "#2E3036", "#FFFFFF", "#8DE055", "#111111")),
        [MessengerAppId.LineCorporate] = new(
            new("#FFFFFF", "#B2C7D9", "#FFFFFF", "#191919", "#FEE500", "#191919"),
            new("#000000", "#1B1E24", "#34363B", "#FFFFFF", "#FEE500", "#191919")),

        // Plain white / black appearances without a wallpaper.
        [MessengerAppId.FacebookMessenger] = new(
            new("#FFFFFF", "#FFFFFF", "#F0F0F0", "#050505", "#0866FF", "#FFFFFF"),
            new("#000000", "#000000", "#303030", "#E4E6EB", "#0866FF", "#FFFFFF")),

        [MessengerAppId.Messenger] = new(
            new("#FFFFFF", "#FFFFFF", "#EFEFEF", "#000000", "#7B2CFF", "#FFFFFF"),
            new("#000000", "#000000", "#262626", "#F5F5F5", "#7B2CFF", "#FFFFFF")),

        [MessengerAppId.SignalDesktop] = new(
            new("#FFFFFF", "#F3F1FB", "#FFFFFF", "#1E1E28", "#6C59EC", "#FFFFFF"),
            new("#000000", "#14121B", "#2B2934", "#FFFFFF", "#6C59EC", "#FFFFFF")),

        [MessengerAppId.Discord] = new(
            new("#F2F3F5", "#FFFFFF", "#F2F3F5", "#313338", "#E3E5E8", "#313338"),
            new("#2B2D31", "#313338", "#2B2D31", "#DBDEE1", "#404249", "#DBDEE1")),

        [MessengerAppId.Snapchat] = new(
            new("#FFFFFF", "#FFFFFF", "#F1F1F3", "#16191C", "#FFFC00", "#111111"),
            new("#121212", "#121212", "#262626", "#FFFFFF", "#FFFC00", "#111111")),

        [MessengerAppId.Skype] = new(
            new("#FFFFFF", "#F1F3F8", "#FFFFFF", "#1A1A1A", "#12B7F5", "#06202E"),
            new("#000000", "#111318", "#2A2C31", "#FFFFFF", "#12B7F5", "#06202E")),
    };

    /// <summary>
    /// Keyed by profile Id with exact, case-sensitive matching, and read only by Resolve's branch
    /// for themes other than Light or Dark.
    /// </summary>
    private static readonly Dictionary<string, string> OwnWallpapers = new(StringComparer.Ordinal)
    {
        ["whatsapp-ios"] = "#0B141A",
        ["whatsapp-business-ios"] = "#0B141A",
    };

    private static (MessengerLook Light, MessengerLook Dark) WhatsApp() =>
        (
            new("#FFFFFF", "#EFEAE2", "#FFFFFF", "#111B21", "#D9FDD3", "#111B21"),
            new("#000000", "#0B141A", "#202C33", "#E9EDEF", "#005C4B", "#E9EDEF"));

    public static IReadOnlyCollection<MessengerAppId> AuthoredApps => Authored.Keys;

    /// <summary>
    /// Returns null both for an app missing from Authored and for any theme other than Light or
    /// Dark, so Resolve falls back to profile colours in either case.
    /// </summary>
    public static MessengerLook? Find(MessengerAppId app, ExperienceTheme theme) =>
        Authored.TryGetValue(app, out var looks)
            ? theme switch
            {
                ExperienceTheme.Light => looks.Light,
                ExperienceTheme.Dark => looks.Dark,
                _ => null,
            }
            : null;

    public static MessengerLook Resolve(AppExperienceProfile profile, ExperienceTheme theme)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // An authored look wins outright, and the profile's bubble colours are then ignored.
        if (Find(profile.App, theme) is { } authored) return authored;

        var bubbles = profile.Bubbles;
        // Light keeps only the profile's outgoing colours. Dark also keeps the incoming colours
        // unless IsLight flags them, so a white incoming bubble becomes "#2C2C2E" with "#F5F5F7"
        // text.
        return theme switch
        {
            ExperienceTheme.Light => new(
                Surface: "#FFFFFF",
                Wallpaper: "#FFFFFF",
                IncomingBubble: PlainLightIncoming,
                IncomingText: "#111111",
                OutgoingBubble: bubbles.OutgoingColor,
                OutgoingText: bubbles.OutgoingTextColor),
            ExperienceTheme.Dark => new(
                "#000000", "#000000",
                IsLight(bubbles.IncomingColor)
                    ? PlainDarkIncoming
                    : bubbles.IncomingColor,
                IsLight(bubbles.IncomingColor)
                    ? "#F5F5F7"
                    : bubbles.IncomingTextColor,
                bubbles.OutgoingColor, bubbles.OutgoingTextColor),
            _ => new(profile.SurfaceColor,
                OwnWallpapers.GetValueOrDefault(profile.Id, profile.SurfaceColor),
                bubbles.IncomingColor, bubbles.IncomingTextColor,
                bubbles.OutgoingColor, bubbles.OutgoingTextColor),
        };
    }

    private static bool IsLight(string colour)
    {
        // Expects "#RRGGBB". Convert.ToInt32 throws a FormatException if the remaining text is not
        // hexadecimal.
        var value = Convert.ToInt32(colour.TrimStart('#'), 16);
        var red = (value >> 16) & 0xFF;
        var green = (value >> 8) & 0xFF;
        var blue = value & 0xFF;
        // This is a weighted brightness on a 0–255 scale, and integer division truncates it. For
        // "#E9E9EB" it is (233·299 + 233·587 + 235·114)/1000 = 233, which is light. For "#2C2C2E"
        // it is 44, which is dark.
        return (red * 299 + green * 587 + blue * 114) / 1000 >= 150;
    }
}
