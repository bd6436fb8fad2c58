
/*
 * Defines the Contacts record for one linked entry, which may merge several source cards, carrying
 * name parts, phone and email points, organization details, a note and dates as init-only
 * properties. Defaults from the primary constructor describe a single unmerged card:
 * SourceRecordIds is just Id, SeparateContacts is 1, PhotoRecordId is Id, StoreIds is empty and
 * HasName is true. DataSetColumn describes a table column's header, value kind, visibility and
 * width.
 */
namespace Valdetec.Core.Categories;

// One linked Contacts entry: a person or a company.
public sealed record Contact(long Id, string DisplayName, string FirstName, string LastName, string Organization, IReadOnlyList<ContactPoint> Phones, IReadOnlyList<ContactPoint> Emails)
{
    public bool HasName
    {
        get;
        init;
    } = true;

    public long? LinkId
    {
        get;
        init;
    }

    /// <summary>
    /// Each record builds its own default list from its Id, so a record with Id 7 starts as [7]
    /// unless a merge supplies more cards.
    /// </summary>
    public IReadOnlyList<long> SourceRecordIds
    {
        get;
        init;
    } = [Id]; // the linked source cards sharing this link

    public int SeparateContacts
    {
        get;
        init;
    } = 1; // how many separate contacts this linked entry resolved

    public IReadOnlyList<long> StoreIds
    {
        get;
        init;
    } = [];

    public long PhotoRecordId
    {
        get;
        init;
    } = Id; // the card whose ROWID names the photo file

    public string ContactIdentifier
    {
        get;
        init;
    }

    public string MiddleName
    {
        get;
        init;
    }

    public string Prefix
    {
        get;
        init;
    }

    public string Suffix
    {
        get;
        init;
    }

    public string PhoneticFirstName
    {
        get;
        init;
    }

    public string PhoneticLastName
    {
        get;
        init;
    }

    /// <summary>The family name before marriage.</summary>
    public string MaidenName
    {
        get;
        init;
    }

    public string Nickname
    {
        get;
        init;
    }

    public string Department
    {
        get;
        init;
    }

    public string JobTitle
    {
        get;
        init;
    }

    public string Note
    {
        get;
        init;
    }

    public DateTimeOffset? Birthday
    {
        get;
        init;
    }

    public DateTimeOffset? CreatedAt
    {
        get;
        init;
    }

    public DateTimeOffset? ModifiedAt
    {
        get;
        init;
    }
}

public sealed record DataSetColumn(string Header, DataSetValueKind Kind = DataSetValueKind.Text, bool VisibleByDefault = true, double Width = 170d);
