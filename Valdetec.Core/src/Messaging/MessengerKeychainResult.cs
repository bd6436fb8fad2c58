/*
 * Holds the outcome of reading a messenger keychain: a state, the protected entries, counts of
 * recognized and unknown records, and an optional limitation note. Entries are allowed only when
 * the state is Ready, and Dispose disposes every entry, so the holder of the result owns the
 * entries' lifetime.
 */
namespace Valdetec.Core.Messaging;

public sealed class MessengerKeychainResult : IDisposable
{
    public MessengerKeychainResult(
        MessengerKeychainState state,
        IReadOnlyList<MessengerKeychainEntry>? entries = null,
        long recognizedRecordCount = 0,
        long unknownRecordCount = 0,
        string? limitation = null)
    {
        // A null list becomes empty, so a non-Ready result built without entries passes the check
        // below.
        Entries = entries ?? [];
        if (state != MessengerKeychainState.Ready && Entries.Count != 0)
        {
            throw new ArgumentException("Only a ready keychain result can contain entries.", nameof(entries));
        }

        State = state;
        RecognizedRecordCount = recognizedRecordCount;
        UnknownRecordCount = unknownRecordCount;
        Limitation = limitation;
    }

    public MessengerKeychainState State { get; }

    public IReadOnlyList<MessengerKeychainEntry> Entries { get; }

    public long RecognizedRecordCount { get; }

    public long UnknownRecordCount { get; }

    public string? Limitation { get; }

    public void Dispose()
    {
        foreach (var entry in Entries)
        {
            entry.Dispose();
        }
    }

    public override string ToString()
    {
        return $"Messenger keychain: {State}, {Entries.Count} protected entr{(Entries.Count == 1 ? "y" : "ies")}";
    }
}
