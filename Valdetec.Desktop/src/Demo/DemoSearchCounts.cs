using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// How many matches the demo left out of the last searches because they are older than its
/// window, so the result line can say so beside the shown count.
/// </summary>
/// <remarks>
/// Counts are kept per search term (Messages) and per query (other apps) until the next backup
/// opens; a term that was not searched since has no note.
/// </remarks>
internal static class DemoSearchCounts
{
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, (long Count, bool AtLeast)> Messages = new(StringComparer.Ordinal);
    private static readonly Dictionary<MessengerSearchQuery, (long Count, bool AtLeast, long AppleMessages)> Messenger = [];

    /// <param name="atLeast">The search reached its count limit, so there may be more.</param>
    public static void RecordMessages(string term, long older, bool atLeast)
    {
        using (Gate.EnterScope())
            Messages[Key(term)] = (older, atLeast);
    }

    /// <param name="appleMessages">How many of them are Apple Messages', which Messages counts too.</param>
    public static void RecordMessenger(MessengerSearchQuery query, long older, bool atLeast, long appleMessages)
    {
        using (Gate.EnterScope())
            Messenger[Key(query)] = (older, atLeast, appleMessages);
    }

    /// <summary>The older-matches suffix for a Messages search.</summary>
    public static string MessagesNote(string term)
    {
        using (Gate.EnterScope())
            return Messages.TryGetValue(Key(term), out var found) ? DemoRules.OlderMatches(found.Count, found.AtLeast) : string.Empty;
    }

    /// <summary>The older-matches suffix for a search across the other apps.</summary>
    public static string MessengerNote(MessengerSearchQuery query)
    {
        using (Gate.EnterScope())
            return Messenger.TryGetValue(Key(query), out var found) ? DemoRules.OlderMatches(found.Count, found.AtLeast) : string.Empty;
    }

    /// <summary>The older-matches suffix for a whole-backup search: Messages and the other apps together.</summary>
    public static string AllNote(string term)
    {
        using (Gate.EnterScope())
        {
            long count = 0;
            var atLeast = false;
            if (Messages.TryGetValue(Key(term), out var messages))
                (count, atLeast) = (messages.Count, messages.AtLeast);
            foreach (var (query, found) in Messenger)
            {
                if (string.Equals(query.Text, Key(term), StringComparison.Ordinal) && query.App is null)
                {
                    count += found.Count - found.AppleMessages;
                    atLeast |= found.AtLeast;
                }
            }
            return DemoRules.OlderMatches(count, atLeast);
        }
    }

    /// <summary>Forgets every count, so an earlier backup's never answers for another.</summary>
    public static void Clear()
    {
        using (Gate.EnterScope())
        {
            Messages.Clear();
            Messenger.Clear();
        }
    }

    private static string Key(string term) => term.Trim();

    /// <summary>The shown rows' limit is not part of what was searched.</summary>
    private static MessengerSearchQuery Key(MessengerSearchQuery query) => query with { Text = Key(query.Text ?? string.Empty), Limit = 0 };
}
