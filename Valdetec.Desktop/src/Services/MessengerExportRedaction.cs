using System.Collections.ObjectModel;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

/// <summary>
/// What an event keeps when it leaves Valdetec in an export: the readers' own bookkeeping about
/// where in the backup they found it is dropped, the message itself is kept whole.
/// </summary>
internal static class MessengerExportRedaction
{
    /// <summary>App fields that only say where a reader found the event inside the backup.</summary>
    private static readonly HashSet<string> InternalFields = new(StringComparer.Ordinal) { "sourcePath" };

    public static TimelineEvent ForExport(TimelineEvent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var fields = Without(item.AppFields);
        var content = item.Content is { } body && Without(body.AppFields) is { } contentFields
            ? body with { AppFields = contentFields }
            : null;
        // An event without such fields is handed back as it is.
        return fields is null && content is null
            ? item
            : item with { AppFields = fields ?? item.AppFields, Content = content ?? item.Content };
    }

    /// <summary>The fields without the internal ones; null when there were none to drop.</summary>
    private static IReadOnlyDictionary<string, string>? Without(IReadOnlyDictionary<string, string>? fields)
    {
        if (fields is null || !fields.Keys.Any(InternalFields.Contains))
            return null;
        return new ReadOnlyDictionary<string, string>(fields
            .Where(field => !InternalFields.Contains(field.Key))
            .ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal));
    }
}
