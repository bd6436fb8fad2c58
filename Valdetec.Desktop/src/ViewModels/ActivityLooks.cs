using Valdetec.Core.Activity;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>How each <see cref="ActivityKind"/> is drawn, and how many of one are named.</summary>
/// <remarks>
/// Kept in one place so the same kind looks the same wherever it is named.
/// </remarks>
internal static class ActivityLooks
{
    /// <summary>What a kind of activity is called. Kept short, being the name on a tab.</summary>
    public static string Title(ActivityKind kind) => kind switch
    {
        ActivityKind.Message => "Messages",
        ActivityKind.Messenger => "Other apps",
        ActivityKind.Call => "Calls",
        ActivityKind.Voicemail => "Voicemail",
        ActivityKind.Photo => "Photos",
        ActivityKind.Note => "Notes",
        _ => "Browsing",
    };

    /// <summary>The glyph for it.</summary>
    public static Symbol Icon(ActivityKind kind) => kind switch
    {
        ActivityKind.Message => Symbol.Chat,
        ActivityKind.Messenger => Symbol.ChatMultiple,
        ActivityKind.Call => Symbol.Call,
        ActivityKind.Voicemail => Symbol.Voicemail,
        ActivityKind.Photo => Symbol.Image,
        ActivityKind.Note => Icons.Notes,
        _ => Symbol.Globe,
    };

    /// <summary>Its accent, the palette's own tabs where one names it.</summary>
    public static CategoryTint Tint(ActivityKind kind) => kind switch
    {
        ActivityKind.Message => CategoryPalette.For(CategoryId.Messages),
        ActivityKind.Messenger => CategoryPalette.Messengers,
        ActivityKind.Call => CategoryPalette.For(CategoryId.CallHistory),
        ActivityKind.Voicemail => CategoryPalette.For(CategoryId.Voicemail),
        ActivityKind.Photo => CategoryPalette.For(CategoryId.Photos),
        ActivityKind.Note => CategoryPalette.For(CategoryId.Notes),
        _ => CategoryPalette.For(CategoryId.Safari),
    };

    /// <summary>How many of it, as it reads: "30 messages", "1 note".</summary>
    public static string Count(ActivityKind kind, long count)
    {
        (string one, string many) = kind switch
        {
            ActivityKind.Message => ("message", "messages"),
            ActivityKind.Messenger => ("message in another app", "messages in other apps"),
            ActivityKind.Call => ("call", "calls"),
            ActivityKind.Voicemail => ("voicemail", "voicemails"),
            ActivityKind.Photo => ("photo or video", "photos and videos"),
            ActivityKind.Note => ("note", "notes"),
            _ => ("page visited", "pages visited"),
        };
        // Only exactly 1 takes the singular, so 0 reads "0 messages". Other counts are grouped in
        // the current culture: 1234 reads "1,234 messages" in English. A negative count also takes
        // the plural form.
        return count == 1
            ? "1 " + one
            : string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{count:N0} {many}");
    }

    /// <summary>
    /// Several counts, as the summary tiles hold them: "30 messages · 20 calls", largest first.
    /// </summary>
    public static string Breakdown(IReadOnlyList<long> byKind)
        => string.Join(" · ", ActivityKinds.All
            .Where(kind => byKind[(int)kind] > 0)
            .OrderByDescending(kind => byKind[(int)kind])
            .Select(kind => Count(kind, byKind[(int)kind])));
}
