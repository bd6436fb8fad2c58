using Valdetec.Core;
using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Presents a backup's Health records — labs, vitals, medications and the rest — as a table.</summary>
public static class HealthRecordsPage
{
    /// <summary>The column the kind filter narrows on.</summary>
    private const int KindColumn = 1;

    /// <summary>
    /// The kind filters follow the enum's declared order, after "All".
    /// </summary>
    private static readonly HealthRecordKind[] Kinds = Enum.GetValues<HealthRecordKind>();

    /// <summary>Builds the Health records page for the backup's clinical records.</summary>
    public static RecordsPageViewModel Create(BackupSession session, SessionServices services)
    {
        ArgumentNullException.ThrowIfNull(session);

        var health = session.Categories.Find<IHealthProvider>();
        // Keeps Health's id and probe, but counts clinical records for the records' own sidebar
        // entry.
        var category = health is null ? null : new ProviderRecords(health);

        // Filled by the load; the sort keys and the detail read from it.
        IReadOnlyList<HealthRecord> records = [];

        var columns = new[]
        {
            new RecordsColumn(
                "Date",
                150,
                true,
                true,
                RecordsSortKey.Date(index => When(records[index]))),
            new RecordsColumn("Kind", 120),
            new RecordsColumn("Group", 150),
            new RecordsColumn("Name", 250),
            new RecordsColumn(
                "Result",
                150,
                false,
                true,
                RecordsSortKey.Number(index => records[index].Number)),
            new RecordsColumn("Normal range", 150),
            new RecordsColumn("Flag", 90),
            new RecordsColumn("Status", 110),
            new RecordsColumn("Details", 260),
        };

        // The records have a sidebar entry of their own.
        var item = new SessionNavItemViewModel("Health records", Symbol.Heart, category);

        async Task<IReadOnlyList<IReadOnlyList<string>>> load(CancellationToken cancellationToken)
        {
            if (health is null)
            {
                return [];
            }

            var all = await health.GetRecordsAsync(cancellationToken).ConfigureAwait(false);
            var listed = new List<HealthRecord>();
            // Newest first. Records with neither a moment nor a day sort as MinValue and sink to
            // the end. OrderByDescending is stable, so ties keep the provider's order.
            listed.AddRange(all.OrderByDescending(static record =>
                When(record) ?? DateTimeOffset.MinValue));
            // Set before the rows are built, so a row index is also an index into records for the
            // sort keys and the detail.
            records = listed;

            var rows = new List<IReadOnlyList<string>>();
            rows.AddRange(records.Select(static record =>
                (IReadOnlyList<string>)
                [
                    Date(record),
                    HealthRecord.KindName(record.Kind),
                    Group(record),
                    record.Name,
                    record.Value,
                    record.NormalRange,
                    record.Flag,
                    record.Status,
                    record.Detail,
                ]));
            return rows;
        }

        var filters = new List<RecordsFilterOption>
        {
            new("All", null, isDefault: true),
        };
        // Each option's value is the kind's name, the same text the Kind column shows. KindColumn
        // (1) must stay that column's index for the filter to match.
        filters.AddRange(Kinds.Select(static kind => new RecordsFilterOption(Plural(kind), HealthRecord.KindName(kind))));

        var empty =
            "This backup's Health store holds no records from a hospital, clinic or lab. "
            + "They are there once a provider's account has been connected in the Health app, "
            + "and only in an encrypted backup.";
        return new RecordsPageViewModel(
            HealthPage.Title,
            singular: "record",
            title: "Health records",
            columns: columns,
            provider: category,
            item: item,
            services: services,
            loader: load,
            lists: filters,
            filterColumn: KindColumn,
            // A record's detail is the moment it falls at.
            date: index => When(records[index]),
            empty: empty);
    }

    /// <summary>The group a lab result or a report falls under.</summary>
    private static string Group(HealthRecord record) => record.Kind switch
    {
        HealthRecordKind.LabResult
            => HealthChartCatalog.Title(HealthTestFamilies.Classify(record.Panel, record.Name, record.Department).Group),
        HealthRecordKind.Report
            => HealthChartCatalog.Title(HealthTestFamilies.Classify(record.Name, string.Empty, string.Empty).Group),
        _ => string.Empty,
    };

    /// <summary>What a kind's filter option reads as.</summary>
    private static string Plural(HealthRecordKind kind) => kind switch
    {
        HealthRecordKind.LabResult => "Lab results",
        HealthRecordKind.Vital => "Vital signs",
        HealthRecordKind.Medication => "Medications",
        HealthRecordKind.Condition => "Conditions",
        HealthRecordKind.Allergy => "Allergies",
        HealthRecordKind.Immunization => "Immunizations",
        HealthRecordKind.Procedure => "Procedures",
        HealthRecordKind.Report => "Reports",
        HealthRecordKind.ClinicalNote => "Clinical notes",
        HealthRecordKind.Insurance => "Insurance",
        HealthRecordKind.Observation => "Observations",
        _ => "Other",
    };

    /// <summary>Shows a record's start date and time, or just the date when the backup gave no time.</summary>
    private static string Date(HealthRecord record)
    {
        // An exact moment wins over a bare day.
        if (record.Moment is { } instant)
        {
            return instant.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }

        if (record.Day is { } day)
        {
            return day.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        }

        // Neither a moment nor a day was given.
        return "—";
    }

    /// <summary>Where a record falls in time, its moment, or noon of its date, when it has no exact moment.</summary>
    internal static DateTimeOffset? When(HealthRecord record) =>
        record.Moment ?? (record.Day is { } day
            ? new DateTimeOffset(day.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local))
            : null);

    /// <summary>Supplies a backup's Health records as the category the page is built from.</summary>
    private sealed class ProviderRecords(IHealthProvider health) : ICategoryProvider
    {
        /// <inheritdoc />
        public CategoryId Id => health.Id;

        /// <inheritdoc />
        public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) =>
            health.ProbeAsync(cancellationToken);

        /// <inheritdoc />
        public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
        {
            // The whole record list is loaded just to count it.
            var records = await health.GetRecordsAsync(cancellationToken).ConfigureAwait(false);
            return new CategorySummary(records.Count, "record");
        }
    }
}
