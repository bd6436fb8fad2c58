using System.Text;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Desktop;

/// <summary>The demo's limits on saves, as the program's own gate and cut apply them.</summary>
[Collection("DemoExport")]
public class DemoGateTests
{
    [Theory]
    [InlineData(MessengerExportPackage.PortableFolder, true)]
    [InlineData(MessengerExportPackage.Zip, true)]
    [InlineData(MessengerExportPackage.SingleFileHtml, false)]
    [InlineData(MessengerExportPackage.Pdf, false)]
    [InlineData(MessengerExportPackage.Spreadsheet, false)]
    public void One_whole_conversation_is_allowed_only_as_the_organized_folder_or_the_archive(MessengerExportPackage package, bool allowed)
    {
        using var whole = DemoExport.AllowConversationExport(package, severalConversations: false, selection: false);
        Assert.Equal(allowed, whole is not null);

        using var several = DemoExport.AllowConversationExport(package, severalConversations: true, selection: false);
        using var part = DemoExport.AllowConversationExport(package, severalConversations: false, selection: true);
        Assert.Null(several);
        Assert.Null(part);
    }

    [Fact]
    public async Task A_spreadsheet_keeps_ten_marked_rows_and_says_how_many_there_were()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("valdetec-demo-csv").FullName, "Timeline.csv");
        // Row 3 holds a line break inside a quoted cell: it is still one row.
        var rows = Enumerable.Range(1, 25)
            .Select(row => (IReadOnlyList<string>)[row.ToString(), row == 3 ? "two\nlines" : "text " + row])
            .ToList();
        await CsvWriter.WriteAsync(path, ["Number", "Text"], rows, CancellationToken.None);
        DemoExport.ClearNote();

        await DemoExport.FinishAsync(path);

        var text = await File.ReadAllTextAsync(path, Encoding.UTF8);
        var lines = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // The header and ten rows, one of them spread over two lines by its quoted break.
        Assert.Equal(12, text.Split('\n').Count(line => line.Length > 0));
        Assert.StartsWith("Number,Text,Exported with", text);
        Assert.All(lines.Skip(1), line => Assert.EndsWith("\"" + DemoRules.ShortMark + "\"", line));
        Assert.Contains("10 of 25", DemoExport.TakeNote());
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }
}
