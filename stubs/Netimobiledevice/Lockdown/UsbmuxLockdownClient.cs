// Stand-in for the Netimobiledevice library (see README.md): a lockdown session with the
// stand-in phone over usbmux. The phone trusts this computer once asked; its pair record is kept
// in the folder the session was opened with.
using Claunia.PropertyList;
using Microsoft.Extensions.Logging;
using Netimobiledevice.Plist;

namespace Netimobiledevice.Lockdown;

public static class MobileDevice
{
    /// <summary>
    /// Opens a session with the attached phone of that serial. The stand-in reaches its phone
    /// without a port, service address, time limit or host name, so those are not used.
    /// </summary>
    public static Task<UsbmuxLockdownClient> CreateUsingUsbmuxAsync(string serial, string identifier, string label,
        bool autopair, TimeSpan? connectionTimeout, DictionaryNode? pairRecord, string systemBuid, string? localHostname,
        string pairRecordsCacheDirectory, int port, string usbmuxAddress, ILogger? logger)
    {
        if (StandInPhone.Find() is not { } phone || !string.Equals(phone.Udid, serial, StringComparison.Ordinal))
            throw new NetimobiledeviceException($"No device with serial {serial} is attached.");
        var client = new UsbmuxLockdownClient(phone, pairRecordsCacheDirectory, label,
            identifier is { Length: > 0 } ? identifier : Guid.NewGuid().ToString("D").ToUpperInvariant(),
            systemBuid is { Length: > 0 } ? systemBuid : Guid.NewGuid().ToString("D").ToUpperInvariant());
        if (autopair && !client.IsPaired)
            client.Pair();
        return Task.FromResult(client);
    }
}

public sealed class UsbmuxLockdownClient : IDisposable
{
    private const string BackupDomain = "com.apple.mobile.backup";

    private readonly StandInPhone _phone;
    private readonly string _pairRecord;
    private readonly string _label;
    private readonly string _hostId;
    private readonly string _systemBuid;
    private bool _disposed;

    internal UsbmuxLockdownClient(StandInPhone phone, string pairRecordsCacheDirectory, string label, string hostId, string systemBuid)
    {
        _phone = phone;
        _pairRecord = Path.Combine(pairRecordsCacheDirectory, phone.Udid + ".plist");
        _label = label;
        _hostId = hostId;
        _systemBuid = systemBuid;
    }

    /// <summary>Whether this computer holds a pair record for the phone.</summary>
    public bool IsPaired => File.Exists(_pairRecord);

    /// <summary>The phone while it is still attached and this session open.</summary>
    internal StandInPhone Phone
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return StandInPhone.Find() is { } phone && phone.Udid == _phone.Udid
                ? phone
                : throw new NetimobiledeviceException("The device is no longer attached.");
        }
    }

    /// <summary>Asks the phone to trust this computer and keeps the pair record it agrees to.</summary>
    public Task<bool> PairAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _ = Phone;
        Pair();
        return Task.FromResult(IsPaired);
    }

    internal void Pair()
    {
        var record = new NSDictionary
        {
            { "HostID", _hostId },
            { "SystemBUID", _systemBuid },
            { "Label", _label },
            { "UDID", _phone.Udid },
        };
        File.WriteAllText(_pairRecord, record.ToXmlPropertyList());
    }

    /// <summary>A lockdown value of the phone: its identity with no domain, or its backup settings.</summary>
    public PropertyNode? GetValue(string? domain, string? key)
    {
        var phone = Phone;
        if (domain is null)
            return key is not null && phone.Lockdown.TryGetValue(key, out var value) ? value : null;
        if (!IsPaired)
            throw new NetimobiledeviceException("The device has not paired with this computer.");
        return domain == BackupDomain && key == "WillEncrypt" ? new BooleanNode(phone.WillEncrypt) : null;
    }

    public void Dispose() => _disposed = true;
}
