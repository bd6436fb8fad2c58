using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// What one export should write. Sections are checked independently. Within a
/// section, each option id names a pack of files - "media.photos",
/// "messages.attachments" - and only checked packs are written. Messenger
/// history packs are written for each messenger in <see cref="MessengerApps"/>.
/// </summary>
public sealed record ExportAllRequest(
    string Destination,
    IReadOnlyDictionary<ExportSectionId, IReadOnlySet<string>> Sections,
    IReadOnlyList<MessengerAppId> MessengerApps,
    bool OpenWhenDone)
{
    /// <summary>
    /// A section counts as included whenever its key is present, even if its option set is empty.
    /// </summary>
    public bool Includes(ExportSectionId section) => this.Sections.ContainsKey(section);

    /// <summary>
    /// A section that is not in the dictionary has no options. Option ids compare with whatever
    /// comparer the section's set was built with.
    /// </summary>
    public bool Has(ExportSectionId section, string option) =>
        this.Sections.TryGetValue(section, out var set) && set.Contains(option);
}
