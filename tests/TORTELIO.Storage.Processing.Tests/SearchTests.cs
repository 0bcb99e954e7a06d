using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// Indexing: an uploaded document goes on the bus (IndexingDocumentMessage), the handler reads its
/// text and puts it in the Documents index of the search host.
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class SearchTests(ProcessingHost host)
{
    const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    [Fact]
    public void UploadedSpreadsheetIsFoundByTheWordsOfItsCells()
    {
        var user = host.NewDocumentUser();
        var word = ProcessingHost.Unique("budget");
        var document = host.Upload(user, MyDocuments(user), "plan.xlsx", Xlsx, Spreadsheet(word, "2030"));

        Assert.Equal(new[] { document.Id.ToString() }, ProcessingHost.Wait(() => Search(word), x => x.Length > 0));
    }

    [Fact]
    public void DocumentOfUnderThreeBytesIsNotIndexed()
    {
        var user = host.NewDocumentUser();
        var name = ProcessingHost.Unique("tiny");
        var first = host.Upload(user, MyDocuments(user), name + ".xlsx", Xlsx, new byte[] { 1, 2 });
        var word = ProcessingHost.Unique("later");
        var second = host.Upload(user, MyDocuments(user), "later.xlsx", Xlsx, Spreadsheet(word));

        Assert.Equal(new[] { second.Id.ToString() }, ProcessingHost.Wait(() => Search(word), x => x.Length > 0));
        Assert.Empty(Search(name));
    }

    long MyDocuments(Server.Contracts.Models.User user) => host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments).Id;

    string[] Search(string text)
    {
        using var client = new HttpClient();
        var response = client.GetAsync($"{host.SearchAddress}/api/v1/search?index=Documents&text={Uri.EscapeDataString(text)}").Result;
        if (!response.IsSuccessStatusCode)
            return [];
        var hits = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("hits");
        return hits.EnumerateArray().Select(x => x.GetProperty("ID").GetString()).ToArray();
    }

    static byte[] Spreadsheet(params string[] cells)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            var strings = workbook.AddNewPart<SharedStringTablePart>();
            strings.SharedStringTable = new SharedStringTable(cells.Select(x => new SharedStringItem(new Text(x))));
            var sheet = workbook.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new Worksheet(new SheetData(new Row(cells.Select((_, i) => new Cell { DataType = CellValues.SharedString, CellValue = new CellValue(i.ToString()) }))));
            workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Plan" }));
        }
        return stream.ToArray();
    }
}
