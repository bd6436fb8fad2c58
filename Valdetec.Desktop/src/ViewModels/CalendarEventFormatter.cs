namespace Valdetec.Desktop.ViewModels;

/// <summary>How the calendar words the events it makes itself, from other records.</summary>
internal static class CalendarEventFormatter
{
    /// <summary>What a made event was inferred from.</summary>
    internal enum Inference
    {
        /// <summary>A person's birthday in Contacts.</summary>
        Birthday,
    }

    /// <summary>"Anna Berg's Birthday" for a birthday.</summary>
    public static string Title(string name, Inference inference) =>
        name.EndsWith('s') ? name + "' Birthday" : name + "'s Birthday";
}
