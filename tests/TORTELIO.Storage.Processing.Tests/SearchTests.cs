using System.Text;
using System.Text.Json;
using Dapper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Mvc.Testing;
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

    [Fact]
    public async Task UploadedTextIsFoundByAWordOfItsContent()
    {
        // The document server stand-in reads the text through the API host's link route.
        using var api = new WebApplicationFactory<Server.Api.Host.Program>();
        api.UseKestrel(0);
        api.StartServer();
        await using var docs = PagesDocumentServer.DocumentServerApp.Create(["--urls", "http://127.0.0.1:0", "--DocumentServer:Secret="]);
        await docs.StartAsync();
        using var db = ProcessingHost.Open();
        var before = db.Query<(string Key, string Value, string Lang)>(@"SELECT ""Key"",""Value"",""Lang"" FROM public.""MessageSettings"" WHERE ""Key"" IN ('siteUrl','documentServerUrl')").ToList();
        db.Execute(@"DELETE FROM public.""MessageSettings"" WHERE ""Key"" IN ('siteUrl','documentServerUrl'); INSERT INTO public.""MessageSettings"" (""Key"",""Value"") VALUES ('siteUrl',:site),('documentServerUrl',:docs)",
            new { site = api.CreateClient().BaseAddress!.ToString().TrimEnd('/'), docs = docs.Urls.First() });
        try
        {
            var user = host.NewDocumentUser();
            var word = ProcessingHost.Unique("agenda");
            var document = host.Upload(user, MyDocuments(user), "notes.txt", "text/plain", Encoding.UTF8.GetBytes("Meeting at nine\nabout the " + word));

            Assert.Equal(new[] { document.Id.ToString() }, ProcessingHost.Wait(() => Search(word), x => x.Length > 0));
        }
        finally
        {
            db.Execute(@"DELETE FROM public.""MessageSettings"" WHERE ""Key"" IN ('siteUrl','documentServerUrl')");
            foreach (var row in before)
                db.Execute(@"INSERT INTO public.""MessageSettings"" (""Key"",""Value"",""Lang"") VALUES (:Key,:Value,:Lang)", new { row.Key, row.Value, row.Lang });
        }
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
