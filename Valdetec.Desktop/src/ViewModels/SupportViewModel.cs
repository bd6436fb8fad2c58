using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The Help &amp; support view: what to send with a bug report.</summary>
public sealed partial class SupportViewModel : ViewModelBase
{
    private readonly string _logsFolder;
    private readonly Func<string, Task> _revealFolder;

    public SupportViewModel(string logsFolder, Func<string, Task> revealFolder, bool updatesConfigured)
    {
        // Both arguments are checked here, so the commands below can use them without further
        // checks.
        ArgumentException.ThrowIfNullOrWhiteSpace(logsFolder);
        ArgumentNullException.ThrowIfNull(revealFolder);
        _logsFolder = logsFolder;
        _revealFolder = revealFolder;

        // Built once, when the view-model is constructed. Each item becomes one line of the copied
        // block.
        string[] lines =
        [
            "Valdetec " + SignedUpdateService.ApplicationVersion,
            "Updates: " + (updatesConfigured ? "checks for updates" : "no update checks"),
            "Windows: " + RuntimeInformation.OSDescription,
            "Architecture: app " + Architecture(RuntimeInformation.ProcessArchitecture)
                + ", PC " + Architecture(RuntimeInformation.OSArchitecture),
            ".NET: " + RuntimeInformation.FrameworkDescription,
            "Language: " + System.Globalization.CultureInfo.CurrentUICulture.Name,
        ];
        Details = string.Join(Environment.NewLine, lines);
    }

    /// <summary>Which version is running.</summary>
    public string VersionText { get; } = "Valdetec " + SignedUpdateService.ApplicationVersion;

    /// <summary>The Windows release and what the machine runs. The build number tells a newer
    /// Windows from an older one where the product name is the same for both.</summary>
    public string SystemText { get; } = WindowsName() + " · " + Architecture(RuntimeInformation.OSArchitecture);

    /// <summary>Everything a bug report needs about this machine and the build, on one copyable block.</summary>
    public string Details { get; }

    /// <summary>The window's clipboard action, set by the window that owns it.</summary>
    public Func<string, Task>? CopyText { get; set; }

    /// <summary>What happened when support details were copied; empty until then.</summary>
    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>The product-marketing name for the Windows release that <paramref name="version"/> comes
    /// from. Windows 10 and 11 both report 10.0, so the build number is what separates them.</summary>
    internal static string WindowsName(Version? version)
    {
        // Windows 10 and 11 both report 10.0. For example, 10.0.22631 gives "Windows 11 · build
        // 22631" and 10.0.19045 gives "Windows 10 · build 19045".
        if (version is { Major: 10, Minor: 0 })
        {
            return version.Build >= 22000
                ? $"Windows 11 · build {version.Build}"
                : $"Windows 10 · build {version.Build}";
        }

        // A null version or any other version number falls back to the runtime's own OS
        // description.
        return RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// Off Windows, Environment.OSVersion is not used at all.
    /// </summary>
    private static string WindowsName() =>
        OperatingSystem.IsWindows() ? WindowsName(Environment.OSVersion.Version) : RuntimeInformation.OSDescription;

    /// <summary>
    /// Architectures not listed fall back to the enum member's name as it stands.
    /// </summary>
    private static string Architecture(System.Runtime.InteropServices.Architecture architecture) => architecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "ARM64",
        _ => architecture.ToString(),
    };

    /// <summary>Opens the folder the daily logs are written to.</summary>
    [RelayCommand]
    private async Task OpenLogsFolderAsync()
    {
        // A missing folder means no log has been written yet. The status explains this, and the
        // reveal action is not called.
        if (!Directory.Exists(_logsFolder))
        {
            Status = "Valdetec hasn't written a log yet.";
            return;
        }

        // Clears any earlier message before revealing the folder.
        Status = null;
        await _revealFolder(_logsFolder).ConfigureAwait(true);
    }

    /// <summary>Copies <see cref="Details"/> with the window's own clipboard action.</summary>
    [RelayCommand]
    private async Task CopySupportDetailsAsync()
    {
        // Until the owning window sets CopyText, the command does nothing and leaves Status
        // unchanged.
        if (CopyText is null)
        {
            return;
        }

        // Continuing on the captured context lets Status be set from the UI thread. If the copy
        // throws, Status is not set.
        await CopyText(Details).ConfigureAwait(true);
        Status = "Copied. Paste the details into your message to Valdetec support.";
    }
}
