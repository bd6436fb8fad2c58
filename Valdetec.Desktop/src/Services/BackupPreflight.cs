using Valdetec.Core.Devices;
using FluentIcons.Common;
namespace Valdetec.Desktop.Services;

public sealed record BackupPreflightFacts(
    string Udid,
    string DeviceName,
    DeviceDetails? Details,
    bool? WillEncrypt,
    bool CanChangeEncryption = false);

public sealed record PreflightCheck(string Text, PreflightTone Tone, Symbol Icon)
{
    public bool IsWarning => Tone == PreflightTone.Warning;
}

/// <summary>
/// What a backup is about to need, said before it starts: the space the drive has
/// against the space the device uses, the battery a long backup will run down, and
/// whether what is saved gets encrypted.
/// </summary>
public sealed class BackupPreflight
{
    /// <summary>
    /// 17 GiB (17 × 2^30 = 18,253,611,008 bytes) is the bar for a first backup when the device gave
    /// no used-space figure.
    /// </summary>
    internal const long FallbackFirstBackupBytes = 17L << 30;
    /// <summary>
    /// 5 GiB: an incremental backup warns only when free space drops below this, whatever the
    /// device holds.
    /// </summary>
    internal const long IncrementalFloorBytes = 5L << 30;
    /// <summary>
    /// Strictly below: a battery at exactly 20% gets no warning.
    /// </summary>
    internal const int LowBatteryPercent = 20;

    private BackupPreflight(
        bool isIncremental,
        long? freeBytes,
        long? estimatedBytes,
        PreflightCheck space,
        PreflightCheck? battery,
        PreflightCheck? encryption,
        PreflightCheck? startOver = null,
        bool offersEncryption = false,
        PreflightCheck? unavailable = null)
    {
        IsIncremental = isIncremental;
        // These flags come from whether the check exists, so they always agree with what Checks
        // shows.
        StartsOver = startOver is not null;
        IsDestinationUnavailable = unavailable is not null;
        OffersEncryption = offersEncryption;
        FreeBytes = freeBytes;
        EstimatedBytes = estimatedBytes;
        Space = space;
        Battery = battery;
        Encryption = encryption;

        var checks = new List<PreflightCheck>();
        // OfType drops the absent checks. OrderBy is stable, so warnings move to the top while
        // each tone keeps this order: unavailable, start over, space, battery, encryption.
        checks.AddRange([.. new[] { unavailable, startOver, space, battery, encryption }
            .OfType<PreflightCheck>().OrderBy(check => check.IsWarning ? 0 : 1)]);
        Checks = [.. checks];
    }

    /// True when the destination already holds a backup of this device and the
    /// encryption does not change, so iTunes makes an incremental backup.
    public bool IsIncremental { get; }

    /// Whether the save this backup offers is in the opposite encryption to the one
    /// already taken — iTunes then starts this iPhone's backup over, resending ALL
    /// of it rather than just what has changed.
    public bool StartsOver { get; }

    /// Whether the destination is on a drive that is not connected, so there is no
    /// space figure to put before someone.
    public bool IsDestinationUnavailable { get; }

    /// Whether the backup is not encrypted and encryption can be turned on from here.
    public bool OffersEncryption { get; }

    /// Bytes free on the destination's drive; null when the folder cannot be read.
    public long? FreeBytes { get; }

    /// What a first backup needs — the iPhone's used space — or null when that is not
    /// known.
    public long? EstimatedBytes { get; }

    public PreflightCheck Space { get; }
    public PreflightCheck? Battery { get; }

    /// What the backup's encryption means for what it holds; null when it is not
    /// known whether the backup will be encrypted.
    public PreflightCheck? Encryption { get; }

    public System.Collections.Generic.IReadOnlyList<PreflightCheck> Checks { get; }
    public bool HasWarnings => Checks.Any(check => check.IsWarning);
    public bool HasSpaceWarning => Space?.IsWarning ?? false;
    public bool HasBatteryWarning => Battery?.IsWarning ?? false;

    public static BackupPreflight Evaluate(
        BackupPreflightFacts facts,
        string destination,
        Func<string, long?>? freeSpace = null,
        Func<string, string?>? missingRoot = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentException.ThrowIfNullOrEmpty(destination);

        // A drive that is not connected is said here, instead of as a space figure
        // against a folder that cannot be read.
        if (((missingRoot ?? DriveSpace.MissingRoot)(destination)) is { } drive)
        {
            return new(false, null, UsedBytes(facts.Details), null, null, null, null, false,
                new(DriveSpace.NotConnectedSentence(drive), PreflightTone.Warning, Icon: Symbol.Warning));
        }

        var free = (freeSpace ?? DriveSpace.FreeBytesOn)(destination);
        // This must come before incremental is decided, because a change of encryption cancels the
        // incremental case.
        var startsOver = ExistingBackupEncryption.StartsOver(destination, facts.Udid, facts.WillEncrypt);

        // A change of encryption is the whole backup resent, so the space line is
        // the full device's size, not the size of what has changed since the last
        // backup.
        var incremental = HasExistingBackup(destination, facts.Udid) && !startsOver;
        var used = UsedBytes(facts.Details);
        return new(
            incremental, free, used,
            SpaceCheck(facts.DeviceName, incremental, free, used),
            BatteryCheck(facts.DeviceName, facts.Details),
            EncryptionCheck(facts.WillEncrypt, facts.CanChangeEncryption),
            startsOver ? StartOverCheck(facts.DeviceName, facts.WillEncrypt == true) : null,
            facts.CanChangeEncryption && facts.WillEncrypt == false);
    }

    /// Said as a warning, like a space warning, where someone deciding what to tick
    /// can read it.
    private static PreflightCheck StartOverCheck(string name, bool nowEncrypted) =>
        new(nowEncrypted
                ? $"This backup starts over: {name} now encrypts its backups, but the one in this folder is not encrypted. The iPhone sends everything again — usually hours. Your earlier backup is moved aside unchanged and kept next to the new one, whether or not this backup finishes."
                : $"This backup starts over: {name} no longer encrypts its backups, but the one in this folder is encrypted. The iPhone sends everything again — usually hours. Your earlier backup is moved aside unchanged and kept next to the new one, whether or not this backup finishes.",
            PreflightTone.Warning,
            nowEncrypted ? Symbol.LockClosed : Symbol.LockOpen);

    /// Whether the destination already holds a backup of this device — iTunes then
    /// makes it an incremental backup, which is what separates "this backup will
    /// take as long as the last one" from the much longer answer a first backup
    /// gets.
    public static bool HasExistingBackup(string destination, string udid)
    {
        try
        {
            // A Manifest.plist is what counts as an existing backup. A path that cannot be built
            // or read counts as none, so the larger first-backup estimate is shown.
            return File.Exists(Path.Combine(DeviceBackupPath.Resolve(destination, udid), "Manifest.plist"));
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// The device's own claim of what it holds. Null when the device did not say
    /// how large its data partition is; the check then says what is known rather
    /// than inventing a figure.
    private static long? UsedBytes(DeviceDetails? details) =>
        details?.TotalDiskCapacity is { } total && details.TotalDataAvailable is { } free && total > free
            ? total - free
            : null;

    private static PreflightCheck SpaceCheck(string name, bool incremental, long? free, long? used)
    {
        // The device's used space is not consulted here. Only the 5 GiB floor decides the tone.
        if (incremental)
        {
            return free is { } bytes && bytes < IncrementalFloorBytes
                ? new(
                    $"Only {SizeFormat.Bytes(bytes)} is free on this drive. Even an update needs room for new photos, messages and app data, and it stops if the drive fills.",
                    PreflightTone.Warning,
                    Symbol.Warning)
                : new(
                    $"An earlier backup of {name} is in this folder, so only what is not in it yet is copied — usually far less than a first backup.",
                    PreflightTone.Info,
                    Symbol.Warning);
        }

        // An unreadable drive (free null) gets the Info line here rather than a warning.
        if (used is { } needed)
        {
            return free is { } space && space < needed
                ? new(
                    $"This drive has {SizeFormat.Bytes(space)} free, but {name} is using {SizeFormat.Bytes(needed)}. A first backup can need about that much, and it stops if the drive fills.",
                    PreflightTone.Warning,
                    Symbol.Warning)
                : new(
                    $"A first backup needs at most {SizeFormat.Bytes(needed)} — the space {name} is using.",
                    PreflightTone.Info,
                    Symbol.Warning);
        }

        // With neither a device figure nor an incremental backup, this compares against the 17 GiB
        // fallback.
        return free is { } bytes2 && bytes2 < FallbackFirstBackupBytes
            ? new(
                $"Only {SizeFormat.Bytes(bytes2)} is free on this drive. A first backup copies everything on the iPhone — usually tens to hundreds of gigabytes.",
                PreflightTone.Warning,
                Symbol.Warning)
            : new(
                "A first backup can need as much space as the iPhone is using.",
                PreflightTone.Info,
                Symbol.Warning);
    }

    private static PreflightCheck? BatteryCheck(string name, DeviceDetails? details)
    {
        // A charging state the device did not report counts as not charging, so a low battery
        // still warns.
        if (details?.BatteryPercent is not { } level
            || level >= LowBatteryPercent
            || details.BatteryIsCharging == true)
        {
            return null;
        }

        return new(
            $"{name}'s battery is at {level}% and not charging. A long backup can run it flat — connect it to a charger, or a USB port that charges it, first if you can.",
            PreflightTone.Warning,
            Symbol.Battery5);
    }

    private static PreflightCheck? EncryptionCheck(bool? willEncrypt, bool canChange)
    {
        // An unknown encryption setting adds no line rather than guessing which one applies.
        return willEncrypt switch
        {
            true => new(
                "Encrypted: the backup includes saved passwords, Health data and Wi-Fi settings, protected by this iPhone's backup password.",
                PreflightTone.Info,
                Symbol.LockClosed),
            false when canChange => new(
                "Not encrypted: iOS includes saved passwords, Health data and Wi-Fi settings only in encrypted backups, so this one leaves them out. Turn on encryption below to include them.",
                PreflightTone.Info,
                Symbol.LockOpen),
            false => new(
                "Not encrypted: iOS includes saved passwords, Health data and Wi-Fi settings only in encrypted backups, so this one leaves them out. To include them, tick \"Encrypt local backup\" once in Apple Devices or iTunes, or turn on \"Allow features that change your iPhone\" in Valdetec's Settings to do it from this iPhone's page.",
                PreflightTone.Info,
                Symbol.LockOpen),
            null => null,
        };
    }
}
