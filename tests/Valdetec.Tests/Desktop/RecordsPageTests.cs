using FluentIcons.Common;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Desktop;

/// <summary>The records table every record page (calls, voicemail, notes, browsers, deleted items) is built on.</summary>
public sealed class RecordsPageTests
{
    /// <summary>
    /// A fixed instant, so "days ago" turns into the same dates on every run.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    private static RecordsPageViewModel Page(params (string Who, string Direction, int DaysAgo)[] calls) => Page(null, calls);

    /// <summary>
    /// Each call's DaysAgo gives both its shown text and, by row index, the date used for sorting
    /// and date narrowing, e.g. 5 means Day minus five days.
    /// </summary>
    internal static RecordsPageViewModel Page(SessionServices? services, params (string Who, string Direction, int DaysAgo)[] calls)
    {
        return new RecordsPageViewModel(
            label: "Calls",
            singular: "call",
            title: "Calls",
            columns:
            [
                new("When", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => Day.AddDays(-calls[index].DaysAgo))),
                new("Name", 160),
                new("Direction", 90),
            ],
            provider: null,
            item: new SessionNavItemViewModel("Calls", Symbol.Call),
            services: services,
            loader: _ => Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>(
                calls.Select(call => (IReadOnlyList<string>)[$"{call.DaysAgo} days ago", call.Who, call.Direction]).ToList()),
            lists:
            [
                new RecordsFilterOption("All", chip: null, isDefault: true),
                new RecordsFilterOption("Missed", chip: "Missed"),
            ],
            filterColumn: 2,
            date: index => Day.AddDays(-calls[index].DaysAgo));
    }

    [Fact]
    public Task Rows_come_newest_first_and_a_list_chip_and_a_search_narrow_them() => UiThread.Run(async () =>
    {
        var page = Page(("Ann", "Incoming", 5), ("Bob", "Missed", 1), ("Cy", "Missed", 9));
        await page.EnsureLoadedAsync();

        // Newest first: Bob at 1 day, Ann at 5, Cy at 9, though the loader returns them as Ann,
        // Bob, Cy.
        Assert.Equal(["Bob", "Ann", "Cy"], page.Rows.Select(row => row.Cells[1].Text));

        // The Missed chip matches against column 2, the Direction column.
        page.ToggleFilterCommand.Execute(page.Lists[1]);
        Assert.Equal(["Bob", "Cy"], page.Rows.Select(row => row.Cells[1].Text));
        // The count keeps the total before narrowing: 2 shown of 3.
        Assert.Equal("2 of 3 calls", page.CountText);

        // The search ignores case and applies on top of the Missed chip.
        page.SearchTerm = "cy";
        Assert.Equal(["Cy"], page.Rows.Select(row => row.Cells[1].Text));

        page.SearchTerm = "nobody";
        Assert.True(page.ShowEmpty);
        // The empty text uses the singular "call".
        Assert.Equal("No call matches.", page.EmptyText);
    });

    [Fact]
    public Task A_date_column_sorts_newest_first_then_oldest_then_back_to_the_page_order() => UiThread.Run(async () =>
    {
        var page = Page(("Ann", "Incoming", 5), ("Bob", "Missed", 1), ("Cy", "Missed", 9));
        await page.EnsureLoadedAsync();
        var when = page.Columns[0];

        // Three presses cycle newest first, oldest first, then back to unsorted.
        page.SortColumnCommand.Execute(when);
        Assert.Equal(["Bob", "Ann", "Cy"], page.Rows.Select(row => row.Cells[1].Text));
        page.SortColumnCommand.Execute(when);
        Assert.Equal(["Cy", "Ann", "Bob"], page.Rows.Select(row => row.Cells[1].Text));
        page.SortColumnCommand.Execute(when);
        Assert.False(when.IsSorted);
    });

    [Fact]
    public Task A_note_body_that_repeats_the_title_is_split_at_the_title() => UiThread.Run(() =>
    {
        // A title that opens the body is cut off, and the rest, leading newline included, stays as
        // body.
        Assert.Equal(("Shopping", "\nmilk"), RecordsPageViewModel.SplitBody("Shopping", "Shopping\nmilk"));
        // "Shop" only opens a longer word, so the title comes back empty and the body whole.
        Assert.Equal((string.Empty, "Shopping list\nmilk"), RecordsPageViewModel.SplitBody("Shop", "Shopping list\nmilk"));
    });
}

/// <summary>A saved records table under the demo. The demo's note on a finished export is one for the whole process,
/// so this runs apart from the other saves that read it.</summary>
[Collection("DemoExport")]
public sealed class RecordsCsvTests
{
    [Fact]
    public Task The_demo_cuts_a_saved_table_to_ten_rows_and_marks_them() => UiThread.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("valdetec-records-").FullName;
        try
        {
            var path = Path.Combine(folder, "Calls.csv");
            var services = DemoEdition.Restrict(new SessionServices(new OperationTracker(),
                () => Task.FromResult<string?>(folder), (_, _) => { }, _ => Task.CompletedTask)
            {
                // The save picker hands back a fixed path, so the file can be read back.
                PickSaveFile = _ => Task.FromResult<string?>(path),
            });
            // Twelve calls, 1 to 12 days ago; newest first puts Caller 1 first.
            var page = RecordsPageTests.Page(services, [.. Enumerable.Range(1, 12).Select(day => ($"Caller {day}", "Incoming", day))]);
            await page.EnsureLoadedAsync();

            await page.ExportCsvCommand.ExecuteAsync(null);

            var lines = File.ReadAllLines(path);
            // Ten rows plus the first line: the demo cut the twelve rows to ten.
            Assert.Equal(11, lines.Length);
            Assert.Contains("Caller 1", lines[1]);
            // Even with a leading BOM removed, the first line is not the bare header: the demo
            // changes it.
            Assert.NotEqual("When,Name,Direction", lines[0].TrimStart('\uFEFF'));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    });
}
