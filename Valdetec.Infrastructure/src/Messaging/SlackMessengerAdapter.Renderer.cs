/*
 * Turns Slack's stored message markup into display text, recording where user mentions land and
 * which web links appear. Render walks each angle-bracket token that Markup finds and rewrites it
 * according to the first character of its target. The plain text between tokens is entity-decoded
 * and emoji-substituted through Plain. ReactionGlyph maps a reaction name through the same Emoji
 * table.
 */
using System.Text;
using System.Text.RegularExpressions;
using Valdetec.Core.Messaging;
namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter
{
    internal static RenderedText Render(string raw, Func<string, string?> userName)
    {
        List<MessageMention> mentions = [];
        List<string> urls = [];
        // Null or empty input comes back unchanged, with empty mention and link lists.
        if (string.IsNullOrEmpty(raw))
        {
            return new(raw, mentions, urls);
        }
        StringBuilder text = new(raw.Length);
        var index = 0;
        foreach (Match match in Markup().Matches(raw))
        {
            text.Append(Plain(raw[index..match.Index]));
            index = match.Index + match.Length;
            var body = match.Groups[1].Value;
            // A token splits at its first pipe into a target and an optional label; for example,
            // "<@U1|ana>" gives target "@U1" and label "ana".
            var pipe = body.IndexOf('|', StringComparison.Ordinal);
            var target = pipe < 0 ? body : body[..pipe];
            var label = pipe < 0 ? null : WebDecode(body[(pipe + 1)..]);
            if (target.StartsWith('@'))
            {
                var user = target[1..];
                // The visible name prefers the resolver's answer, then the label without its
                // leading @, then the raw id. The recorded offset is the builder length before
                // appending, so it indexes the final text.
                var visible = "@" + (userName(user) ?? label?.TrimStart('@') ?? user);
                mentions.Add(new(visible, user, text.Length, visible.Length));
                text.Append(visible);
            }
            else if (target.StartsWith('#'))
            {
                text.Append('#').Append(label ?? target[1..]);
            }
            else if (target.StartsWith('!'))
            {
                text.Append(target switch
                {
                    "!here" => "@here",
                    "!channel" => "@channel",
                    "!everyone" => "@everyone",
                    _ => label ?? target[1..]
                });
            }
            else if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                     || target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                var url = WebDecode(target);
                // Only http and https links are collected. With no label, a mailto target is shown
                // without its seven-character prefix.
                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    urls.Add(url);
                }
                text.Append(label ?? (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? url[7..] : url));
            }
            else
            {
                // A token of any other kind is kept as written, after entity decoding and emoji
                // replacement.
                text.Append(Plain(match.Value));
            }
        }
        text.Append(Plain(raw[index..]));
        return new(text.ToString(), mentions, urls);
    }

    private static string Plain(string value) => Shortcode().Replace(WebDecode(value), static match =>
        Emoji.TryGetValue(match.Groups[1].Value, out var glyph) ? glyph : match.Value);

    /// <summary>
    /// "&amp;amp;" is decoded last, so "&amp;amp;lt;" becomes "&amp;lt;" rather than "&lt;".
    /// </summary>
    private static string WebDecode(string value) => value
        .Replace("&lt;", "<", StringComparison.Ordinal)
        .Replace("&gt;", ">", StringComparison.Ordinal)
        .Replace("&amp;", "&", StringComparison.Ordinal);

    private static string ReactionGlyph(string name)
    {
        // Text from the first "::" onward is dropped before the lookup; for example,
        // "thumbsup::skin-tone-2" looks up "thumbsup". An unknown name comes back wrapped in
        // colons.
        var colon = name.IndexOf("::", StringComparison.Ordinal);
        var lookup = colon < 0 ? name : name[..colon];
        return Emoji.TryGetValue(lookup, out var glyph) ? glyph : $":{lookup}:";
    }
}
