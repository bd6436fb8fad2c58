namespace Valdetec.Desktop.ViewModels;

// What a message search looks inside: all messengers, the current
// app, or the current conversation.
public enum MessengerSearchScope
{
    /// <summary>
    /// AllMessengers is the zero default and the widest of the three scopes.
    /// </summary>
    AllMessengers,
    CurrentApp,
    CurrentConversation,
}
