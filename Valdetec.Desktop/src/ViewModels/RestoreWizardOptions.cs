using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Library;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One backup, for the restore wizard to present.</summary>
/// <remarks>
/// A snapshot in the managed library and a backup loose on a drive are both sources. The row carries
/// only what the page shows — the reference to restore from, when it was taken, and the checks the
/// pipeline can already answer from the descriptor without opening the backup.
/// </remarks>
public sealed class RestoreSourceOption : ViewModelBase
{
    /// <summary>Builds one entry; the restore pipeline performs the actual check.</summary>
    public RestoreSourceOption(
        RestoreSourceRef reference,
        string deviceName,
        DateTimeOffset? date,
        string? productVersion,
        bool isEncrypted,
        bool isComplete,
        string deviceUdid,
        string locationText,
        BackupDescriptor? descriptor = null,
        long? bytes = null)
    {
        // Only the reference is checked; the strings are stored as given.
        ArgumentNullException.ThrowIfNull(reference);
        Ref = reference;
        DeviceName = deviceName;
        Date = date;
        ProductVersion = productVersion;
        IsEncrypted = isEncrypted;
        IsComplete = isComplete;
        DeviceUdid = deviceUdid;
        LocationText = locationText;
        // This stays null unless passed, and without it the launcher's RememberedPasswordAsync
        // returns null.
        Descriptor = descriptor;
        Bytes = bytes;
    }

    /// <summary>The restore pipeline's reference to this backup.</summary>
    public RestoreSourceRef Ref { get; }

    /// <summary>The name recorded in the backup.</summary>
    public string DeviceName { get; }

    /// <summary>When it was taken; <see langword="null"/> if Valdetec could not read a date.</summary>
    public DateTimeOffset? Date { get; }

    /// <summary>The iOS version recorded in it, when there is one.</summary>
    public string? ProductVersion { get; }

    /// <summary>A password is needed before anything can be read.</summary>
    public bool IsEncrypted { get; }

    /// <summary>The backup is finished, so there is something to put back.</summary>
    public bool IsComplete { get; }

    /// <summary>The device the backup was taken from.</summary>
    public string DeviceUdid { get; }

    /// <summary>Where the backup lives, for when the user wants to know which one this is.</summary>
    public string LocationText { get; }

    /// <summary>The catalog's description of the backup, when it came from a folder.</summary>
    /// <remarks>Carried so the wizard can ask the password cache which password opens this backup.</remarks>
    public BackupDescriptor? Descriptor { get; }

    /// <summary>How large it is; <see langword="null"/> when the source does not say.</summary>
    public long? Bytes { get; }

    /// <summary>It was taken from the device being restored to — the likeliest choice, said so.</summary>
    public bool IsFromTarget { get; internal set; }

    /// <summary>For the list.</summary>
    public string DateText => SizeFormat.DateTime(Date);

    /// <summary>One symbol that says whether a password is needed.</summary>
    public Symbol LockSymbol => IsEncrypted ? Symbol.LockClosed : Symbol.LockOpen;

    /// <summary>One line under the name: version, encryption, size.</summary>
    public string DetailText
    {
        get
        {
            // A capacity of 4 matches the most parts the line can have.
            var parts = new List<string>(capacity: 4);
            // A missing or empty version adds nothing.
            if (ProductVersion is { Length: > 0 } version)
            {
                parts.Add($"iOS {version}");
            }

            // This part is always present, so the line is never empty.
            parts.Add(IsEncrypted ? "Encrypted" : "Not encrypted");
            if (Bytes is { } bytes)
            {
                parts.Add(SizeFormat.Bytes(bytes));
            }

            // Example: version "17.5", encrypted, no size and unfinished gives "iOS 17.5 ·
            // Encrypted · did not finish — can't be restored".
            if (!IsComplete)
            {
                parts.Add("did not finish — can't be restored");
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>What the item says out loud, instead of its name, a lock glyph, and a size glued together.</summary>
    public string AutomationName => $"{DeviceName}, backed up {DateText}, {DetailText}";
}

/// <summary>One iPhone a backup can be put back on.</summary>
public sealed class RestoreTargetOption : ViewModelBase
{
    /// <summary>Wraps a live device the page is already watching.</summary>
    public RestoreTargetOption(DeviceViewModel device) => Device = device;

    /// <summary>The live device; never <see langword="null"/>.</summary>
    public DeviceViewModel Device { get; }

    /// <summary>The user-visible name.</summary>
    public string Name => Device.Name;

    /// <summary>The model line, with the free space when the device reports it.</summary>
    public string DetailText
    {
        get
        {
            var model = Device.ModelLine;
            // Free space shows only when both Details and its TotalDataAvailable are present;
            // otherwise only the model line is shown.
            return Device.Device.Details?.TotalDataAvailable is { } free
                ? $"{model} · {SizeFormat.Bytes(free)} free"
                : model;
        }
    }
}

/// <summary>One restore category, with its title, what it returns, and whether to put it back.</summary>
public sealed partial class RestoreCategoryOption : ViewModelBase
{
    /// <summary>Fills the title, description and icon from the category.</summary>
    public RestoreCategoryOption(CategoryId category)
    {
        // Title, description and icon are read once here and do not change. IsSelected starts
        // false, so a new option is unselected until it is set.
        Category = category;
        Title = SelectiveRestorePolicy.Title(category);
        Description = SelectiveRestorePolicy.Describe(category);
        Icon = Icons.ForCategory(category);
    }

    /// <summary>What the group returns.</summary>
    public CategoryId Category { get; }

    /// <summary>For the list.</summary>
    public string Title { get; }

    /// <summary>For the list.</summary>
    public string Description { get; }

    /// <summary>For the list.</summary>
    public Symbol Icon { get; }

    /// <summary>Whether this group goes back on.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>How big this group is in the backup, for when the user wants to know.</summary>
    [ObservableProperty]
    public partial string? SizeText { get; set; }
}

/// <summary>One line of the preflight: a blocker, a note, or something that was fine.</summary>
public sealed class RestoreCheckRow
{
    /// <summary>Wraps one check.</summary>
    public RestoreCheckRow(RestoreCheck check) => Check = check;

    /// <summary>The check this row shows.</summary>
    public RestoreCheck Check { get; }

    /// <summary>The short statement of the condition.</summary>
    public string Title => Check.Title;

    /// <summary>What it means, or what to do about it.</summary>
    public string Detail => Check.Detail;

    /// <summary>A blocker stops the restore.</summary>
    public bool IsBlocker => Check.Severity == RestoreCheckSeverity.Blocker;

    /// <summary>A warning does not stop the restore, but is worth reading.</summary>
    public bool IsNote => Check.Severity == RestoreCheckSeverity.Warning;

    /// <summary>Nothing to see — the check found nothing to say.</summary>
    public bool IsPassed => Check.Severity == RestoreCheckSeverity.Pass;

    /// <summary>One symbol that says which it is before the word is read.</summary>
    public Symbol Icon => Check.Severity switch
    {
        RestoreCheckSeverity.Warning => Symbol.Warning,
        RestoreCheckSeverity.Blocker => Symbol.DismissCircle,
        _ => Symbol.CheckmarkCircle,
    };
}

/// <summary>One step of the passcode instructions, with the step's own number.</summary>
public sealed record RestoreStepRow(int Number, string Text)
{
    /// <summary>The step's number in the current locale's digits, for the page's larger type.</summary>
    public string NumberText => Number.ToString(System.Globalization.CultureInfo.CurrentCulture);
}
