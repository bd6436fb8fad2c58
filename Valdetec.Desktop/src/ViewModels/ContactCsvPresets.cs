using System.Globalization;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The column layouts that Google Contacts and Outlook import. Google takes any number of numbered
/// phone and e-mail columns; Outlook has three e-mail columns and one phone column for each kind,
/// so what does not fit is written into the notes.
/// </summary>
internal static class ContactCsvPresets
{
    private static readonly string[] OutlookPhones = ["Mobile Phone", "Home Phone", "Business Phone", "Other Phone"];

    public static ContactCsvTable Build(ContactCsvPreset preset, IReadOnlyList<Contact> contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        return preset == ContactCsvPreset.Outlook ? Outlook(contacts) : Google(contacts);
    }

    /// <summary>
    /// Google's columns grow to the largest count in the list, so every row has the same width.
    /// With one contact holding 1 e-mail and another holding 3, each row gets 3 label/value pairs,
    /// and the first contact's row is padded with 2 empty pairs.
    /// </summary>
    private static ContactCsvTable Google(IReadOnlyList<Contact> contacts)
    {
        // DefaultIfEmpty makes an empty list give 0 instead of Max throwing, so the header then
        // has only the fixed columns.
        int emails = contacts.Select(contact => contact.Emails.Count).DefaultIfEmpty().Max();
        int phones = contacts.Select(contact => contact.Phones.Count).DefaultIfEmpty().Max();
        List<string> header =
        [
            "First Name", "Middle Name", "Last Name", "Name Prefix", "Name Suffix", "Nickname",
            "Organization Name", "Organization Title", "Organization Department", "Birthday", "Notes",
        ];
        for (int i = 1; i <= emails; i++)
        {
            header.AddRange([$"E-mail {i} - Label", $"E-mail {i} - Value"]);
        }

        for (int i = 1; i <= phones; i++)
        {
            header.AddRange([$"Phone {i} - Label", $"Phone {i} - Value"]);
        }

        var rows = contacts.Select(contact =>
        {
            List<string> row =
            [
                NameOrDisplay(contact), contact.MiddleName ?? "", contact.LastName ?? "", contact.Prefix ?? "",
                contact.Suffix ?? "", contact.Nickname ?? "", contact.Organization ?? "", contact.JobTitle ?? "",
                contact.Department ?? "", Date(contact.Birthday), contact.Note ?? "",
            ];
            row.AddRange(Slots(contact.Emails, emails));
            row.AddRange(Slots(contact.Phones, phones));
            return (IReadOnlyList<string>)row;
        }).ToList();
        return new ContactCsvTable(header, rows, 0);
    }

    private static ContactCsvTable Outlook(IReadOnlyList<Contact> contacts)
    {
        List<string> header =
        [
            "First Name", "Middle Name", "Last Name", "Title", "Suffix", "Nickname", "Company", "Job Title",
            "Department", "Birthday", "E-mail Address", "E-mail 2 Address", "E-mail 3 Address", .. OutlookPhones, "Notes",
        ];
        int moved = 0;
        // moved is added to inside this lambda, so its total is complete only after ToList below
        // has run every row. The table must be built after that.
        var rows = contacts.Select(contact =>
        {
            List<string> left = [];
            List<string> row =
            [
                NameOrDisplay(contact), contact.MiddleName ?? "", contact.LastName ?? "", contact.Prefix ?? "",
                contact.Suffix ?? "", contact.Nickname ?? "", contact.Organization ?? "", contact.JobTitle ?? "",
                contact.Department ?? "", Date(contact.Birthday),
            ];
            for (int i = 0; i < 3; i++)
            {
                row.Add(i < contact.Emails.Count ? contact.Emails[i].Value : "");
            }

            // E-mails past the third have no column and go to the notes in their original order.
            left.AddRange(contact.Emails.Skip(3).Select(Described));
            string[] phones = new string[OutlookPhones.Length];
            foreach (ContactPoint phone in contact.Phones)
            {
                // The first phone in each slot takes the column. Later phones in the same slot go
                // to the notes, each with its label.
                int slot = PhoneSlot(phone.Label);
                if (phones[slot] is null)
                {
                    phones[slot] = phone.Value;
                }
                else
                {
                    left.Add(Described(phone));
                }
            }

            row.AddRange(phones.Select(phone => phone ?? ""));
            moved += left.Count;
            // The contact's own note comes first and is dropped when empty, so the moved values
            // never start with a blank line.
            row.Add(string.Join(Environment.NewLine, new[] { contact.Note ?? "" }.Where(note => note.Length > 0).Concat(left)));
            return (IReadOnlyList<string>)row;
        }).ToList();
        return new ContactCsvTable(header, rows, moved);
    }

    /// <summary>Outlook's phone column for a label: mobile, home, work, or other.</summary>
    private static int PhoneSlot(string? label)
    {
        // The checks run in order, so a label holding both "mobile" and "home" lands in the mobile
        // slot. A null or unmatched label falls into the other-phone column.
        string text = label ?? "";
        return text.Contains("mobile", StringComparison.OrdinalIgnoreCase) || text.Contains("iphone", StringComparison.OrdinalIgnoreCase) ? 0
            : text.Contains("home", StringComparison.OrdinalIgnoreCase) ? 1
            : text.Contains("work", StringComparison.OrdinalIgnoreCase) ? 2
            : 3;
    }

    private static IEnumerable<string> Slots(IReadOnlyList<ContactPoint> points, int count)
    {
        // Yields a label and then a value for each slot, matching the header's pairs. A contact
        // with fewer points gets empty strings for the rest.
        for (int i = 0; i < count; i++)
        {
            yield return i < points.Count ? Label(points[i].Label) : "";
            yield return i < points.Count ? points[i].Value : "";
        }
    }

    private static string Described(ContactPoint point) =>
        point.Label is { Length: > 0 } ? $"{Label(point.Label)}: {point.Value}" : point.Value;

    /// <summary>The phone's own label without its "_$!&lt;Mobile&gt;!$_" wrapping.</summary>
    private static string Label(string? label) => (label ?? "").Replace("_$!<", "").Replace(">!$_", "").Trim();

    /// <summary>A person with no first name is imported under the name they are shown with.</summary>
    private static string NameOrDisplay(Contact contact) =>
        string.IsNullOrWhiteSpace(contact.FirstName) && string.IsNullOrWhiteSpace(contact.LastName)
            ? contact.DisplayName
            : contact.FirstName ?? "";

    /// <summary>
    /// The invariant format keeps the date the same whatever the machine's culture.
    /// </summary>
    private static string Date(DateTimeOffset? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
}
