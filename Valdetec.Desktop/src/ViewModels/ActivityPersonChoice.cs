using System.Globalization;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One choice for the cloud activity sentence pick (Everyone's a choice, too).</summary>
public sealed record ActivityPersonChoice(int? Person, string Name, long Total)
{
    /// <summary>"Name · N": the name, then the total; only the name when no person is set.</summary>
    public string Text => Person is null ? Name : $"{Name} · {Total.ToString("N0", CultureInfo.CurrentCulture)}";
}
