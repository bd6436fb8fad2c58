using System;
using System.Collections.Generic;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>One timestamped extension log record and its decoded fields.</summary>
internal sealed record MessengerExtensionLogEntry(
    DateTime Time,
    string Header,
    IReadOnlyDictionary<string, string> Values)
{
    /// <summary>The non-empty value under an exact path, when that entry reports it.</summary>
    public string? Value(string path) =>
        Values.TryGetValue(path, out var value) && value.Length > 0 ? value : null;
}
