/*
 * Sorts MBDB domain strings into categories and turns the results into sidebar labels. Classify
 * tries an exact lookup in the well-known table first, then the compound prefixes in a fixed
 * order, then a suffix rule, and falls back to Other. The identifier it returns is what
 * DisplayName prefers as a row label; without one, DisplayName uses the friendly-name table or the
 * raw domain. Both lookup tables are frozen once at type initialization and compare strings
 * ordinally, so every match is case-sensitive.
 */
using System.Collections.Frozen;

namespace Valdetec.Core.Catalog;

/// <summary>
/// Splits an MBDB "domain" string into a <see cref="DomainCategory"/> plus the
/// Identifier half of a compound domain (e.g. <c>AppDomainGroup-&lt;uuid&gt;</c>).
/// </summary>
public static class DomainClassifier
{
    /// <summary>Classifies a domain and extracts the compound identifier, if any.</summary>
    public static (DomainCategory Category, string? Identifier) Classify(string domain)
    {
        ArgumentNullException.ThrowIfNull(domain);

        // An exact match wins before any prefix test, so "HomeDomain" gives (Home, null).
        if (WellKnown.TryGetValue(domain, out var category))
        {
            return (category, null);
        }

        // Longer prefixes are checked before the shorter ones they start with.
        if (TrySplit(domain, "AppDomainGroup-", out var groupId))
        {
            return (DomainCategory.AppGroup, groupId);
        }

        if (TrySplit(domain, "AppDomainPlugin-", out var pluginId))
        {
            return (DomainCategory.AppPlugin, pluginId);
        }

        if (TrySplit(domain, "AppDomain-", out var appId))
        {
            return (DomainCategory.App, appId);
        }

        if (TrySplit(domain, "SysSharedContainerDomain-", out var sharedId))
        {
            return (DomainCategory.SysSharedContainer, sharedId);
        }

        if (TrySplit(domain, "SysContainerDomain-", out var containerId))
        {
            return (DomainCategory.SysContainer, containerId);
        }

        // Catches plain system domains such as "RootDomain", which is not in WellKnown. The hyphen
        // test keeps malformed compound names out. For example, a bare "AppDomain-" fails TrySplit
        // because nothing follows the prefix, does not end in "Domain", and so lands in Other.
        if (domain.EndsWith("Domain", StringComparison.Ordinal) &&
            !domain.Contains('-', StringComparison.Ordinal))
        {
            return (DomainCategory.System, null);
        }

        return (DomainCategory.Other, null);
    }

    /// <summary>True for any compound (Identifier-bearing) category.</summary>
    public static bool IsGrouped(DomainCategory category)
    {
        // These are the five categories that Classify returns with a non-null identifier. Home,
        // System and Other never carry one.
        return category is DomainCategory.App
            or DomainCategory.AppGroup
            or DomainCategory.AppPlugin
            or DomainCategory.SysContainer
            or DomainCategory.SysSharedContainer;
    }

    /// <summary>Sidebar group title for a domain category.</summary>
    public static string GroupLabel(DomainCategory category)
    {
        // Any category not listed here, including Other, gets the "Other" title.
        return category switch
        {
            DomainCategory.Home => "Home",
            DomainCategory.CameraRoll => "Photos & Camera",
            DomainCategory.Media => "Media",
            DomainCategory.App => "Apps",
            DomainCategory.AppGroup => "App Groups",
            DomainCategory.AppPlugin => "App Extensions",
            DomainCategory.Health => "Health",
            DomainCategory.Keychain => "Keychain",
            DomainCategory.Wireless => "Wireless",
            DomainCategory.SysContainer => "System Containers",
            DomainCategory.SysSharedContainer => "Shared System Containers",
            DomainCategory.System => "System",
            _ => "Other",
        };
    }

    /// <summary>Human-readable row label: bundle/group/container id when grouped, else a friendly name.</summary>
    public static string DisplayName(string domain, DomainCategory category, string? identifier)
    {
        ArgumentNullException.ThrowIfNull(domain);
        // An empty identifier counts as absent, so the lookup below still runs.
        if (!string.IsNullOrEmpty(identifier))
        {
            return identifier;
        }

        // Unknown domains show as themselves, so "FooDomain" displays as "FooDomain".
        return FriendlyNames.TryGetValue(domain, out var friendly) ? friendly : domain;
    }

    private static bool TrySplit(string domain, string prefix, out string? identifier)
    {
        // The length check rejects a domain that is exactly the prefix, so a returned identifier
        // is never empty. For "AppDomain-com.x" with prefix "AppDomain-", it yields "com.x".
        if (domain.StartsWith(prefix, StringComparison.Ordinal) && domain.Length > prefix.Length)
        {
            identifier = domain[prefix.Length..];
            return true;
        }

        identifier = null;
        return false;
    }

    /// <summary>
    /// Only these exact names get their own categories. FriendlyNames holds every key here plus
    /// several more, such as "RootDomain", which get a friendly label but are classified as System
    /// by the suffix rule.
    /// </summary>
    private static readonly FrozenDictionary<string, DomainCategory> WellKnown =
        new Dictionary<string, DomainCategory>(StringComparer.Ordinal)
        {
            ["HomeDomain"] = DomainCategory.Home,
            ["CameraRollDomain"] = DomainCategory.CameraRoll,
            ["MediaDomain"] = DomainCategory.Media,
            ["HealthDomain"] = DomainCategory.Health,
            ["KeychainDomain"] = DomainCategory.Keychain,
            ["WirelessDomain"] = DomainCategory.Wireless,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    // Friendly labels surfaced as the row displayName when the domain has no Identifier.
    private static readonly FrozenDictionary<string, string> FriendlyNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["HomeDomain"] = "Home",
            ["CameraRollDomain"] = "Camera Roll",
            ["MediaDomain"] = "Media",
            ["HealthDomain"] = "Health",
            ["KeychainDomain"] = "Keychain",
            ["WirelessDomain"] = "Wireless",
            ["RootDomain"] = "Root",
            ["SystemPreferencesDomain"] = "System Preferences",
            ["ManagedPreferencesDomain"] = "Managed Preferences",
            ["MobileDeviceDomain"] = "Mobile Device",
            ["DatabaseDomain"] = "Databases",
            ["KeyboardDomain"] = "Keyboard",
            ["InstallDomain"] = "Installations",
            ["NetworkDomain"] = "Network",
            ["ProtectedDomain"] = "Protected",
            ["TonesDomain"] = "Ringtones",
            ["HomeKitDomain"] = "HomeKit",
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
