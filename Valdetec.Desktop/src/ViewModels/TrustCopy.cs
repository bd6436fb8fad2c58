using Valdetec.Core.Devices;

namespace Valdetec.Desktop.ViewModels;

/// <summary>What the device page says about whether the phone trusts this computer.</summary>
internal static class TrustCopy
{
    public static string Headline(TrustState trust) => trust switch
    {
        TrustState.Trusted => "This PC is trusted",
        TrustState.Requested => "Waiting for your iPhone",
        _ => "Trust this PC",
    };

    /// <param name="name">The phone as a sentence names it ("your iPhone", or its own name).</param>
    public static string Detail(TrustState trust, string name) => trust switch
    {
        TrustState.Trusted => $"{name} trusts this PC, so Valdetec can back it up.",
        TrustState.Requested => $"Unlock {name} and tap Trust, then enter its passcode.",
        _ => $"{name} needs to trust this PC before Valdetec can back it up. Choose Trust, then answer on the iPhone.",
    };
}
