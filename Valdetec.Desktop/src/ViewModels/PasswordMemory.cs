using Valdetec.Core.Secrets;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A password store paired with the fingerprint it was remembered for.</summary>
public sealed record PasswordMemory(
    IPasswordStore Store,
    string Fingerprint);
