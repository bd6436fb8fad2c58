/*
 * Replaces bracketed codes such as [Smile] with Unicode emoji from a case-insensitive table and
 * copies all other text unchanged. Replace walks the string with one index, copying literal spans
 * into a StringBuilder and swapping in emoji for the codes it recognises.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Converts WeChat face-chart codes embedded in chat history such as
/// <c>[Smile]</c> into portable Unicode. Existing emoji/text already present
/// in <c>StrContent</c> are deliberately left untouched.
/// </summary>
internal static class WeChatEmoji
{
    public static string? Replace(string? text)
    {
        // Null, empty, or text without any '[' is returned as the same instance, with no
        // allocation.
        if (string.IsNullOrEmpty(text) || !text.Contains('[', StringComparison.Ordinal))
            return text;
        var output = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var start = text.IndexOf('[', index);
            // With no further '[', the remaining tail is copied and the scan ends.
            if (start < 0) { output.Append(text, index, text.Length - index); break; }
            var end = text.IndexOf(']', start + 1);
            // If there is no ']' or the span is wider than 24 characters, only the text up to and
            // including this '[' is copied and scanning resumes right after it, so a later '[' can
            // still open a code.
            if (end < 0 || end - start > 24) { output.Append(text, index, start - index + 1); index = start + 1; continue; }
            var code = text.Substring(start + 1, end - start - 1);
            output.Append(text, index, start - index);
            // Codes not in the table keep their brackets verbatim, so "[Foo]" stays "[Foo]", while
            // "[smile]" becomes 🙂 because the lookup ignores case.
            output.Append(Codes.TryGetValue(code, out var emoji) ? emoji : text.Substring(start, end - start + 1));
            index = end + 1;
        }
        return output.ToString();
    }

    /// <summary>
    /// Several codes share one emoji. Some values add U+FE0F to request emoji rather than text
    /// presentation.
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Smile"]="🙂", ["Grimace"]="😬", ["Drool"]="🤤", ["Scowl"]="😠", ["CoolGuy"]="😎",
        ["Sob"]="😭", ["Shy"]="☺\uFE0F", ["Silent"]="🤐", ["Sleep"]="😴", ["Cry"]="😢",
        ["Awkward"]="😅", ["Angry"]="😡", ["Tongue"]="😛", ["Grin"]="😁", ["Surprise"]="😮",
        ["Frown"]="🙁", ["Blush"]="😊", ["Scream"]="😱", ["Puke"]="🤮", ["Chuckle"]="😄",
        ["Joyful"]="😆", ["Slight"]="🙂", ["Smug"]="😏", ["Drowsy"]="😪", ["Panic"]="😨",
        ["Sweat"]="😓", ["Laugh"]="😂", ["Shocked"]="😲", ["Shhh"]="🤫", ["Dizzy"]="😵",
        ["Skull"]="💀", ["Hammer"]="🔨", ["Wave"]="👋", ["Speechless"]="😶", ["Clap"]="👏",
        ["Shame"]="😳", ["Trick"]="😜", ["Yawn"]="🥱", ["TearingUp"]="🥹", ["Sly"]="😏",
        ["Kiss"]="😘", ["Whimper"]="🥺", ["Cleaver"]="🔪", ["Watermelon"]="🍉", ["Beer"]="🍺",
        ["Coffee"]="☕", ["Pig"]="🐷", ["Rose"]="🌹", ["Wilt"]="🥀", ["Lips"]="💋",
        ["Heart"]="❤\uFE0F", ["BrokenHeart"]="💔", ["Cake"]="🎂", ["Bomb"]="💣", ["Poop"]="💩",
        ["Moon"]="🌙", ["Sun"]="☀\uFE0F", ["Hug"]="🤗", ["ThumbsUp"]="👍", ["ThumbsDown"]="👎",
        ["Shake"]="🤝", ["Peace"]="✌\uFE0F", ["Fist"]="✊", ["OK"]="👌", ["Party"]="🎉",
        ["Gift"]="🎁", ["Facepalm"]="🤦", ["Smirk"]="😏", ["Concerned"]="😟", ["Yeah!"]="✌\uFE0F",
        ["Onlooker"]="👀", ["GoForIt"]="💪", ["Sweats"]="😅", ["OMG"]="😱", ["Hey"]="👋",
        ["Wow"]="🤩", ["Duh"]="🙄", ["Blessing"]="🙏", ["Firecracker"]="🧨", ["Fireworks"]="🎆",
        ["Packet"]="🧧", ["Doge"]="🐶", ["Emm"]="🤔", ["Worship"]="🙇", ["Lol"]="🤣",
        ["Tired"]="😫", ["Hurt"]="🤕", ["Sick"]="🤒", ["Love"]="😍", ["Lightning"]="⚡",
        ["Football"]="⚽", ["Ladybug"]="🐞", ["Knife"]="🔪", ["Rice"]="🍚", ["Candle"]="🕯\uFE0F",
    };
}
