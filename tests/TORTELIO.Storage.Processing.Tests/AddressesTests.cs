/*
 * Builds a small address archive on disk, runs the registered load command through the host, and
 * reads the address, house and relation rows back with Dapper. Both tests start by calling Clear,
 * and the class clears again on Dispose. All of this works on three fixed object ids.
 */
using System.IO.Compression;
using Bralanor.Msa.Common.Services.Commands;
using Dapper;
using TORTELIO.Storage.Server.Processing.Commands;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// The address register load: LoadAddressesCommand reads the archive of its "file" setting and
/// publishes the addresses, houses and relations; the Persist handlers store them. The load runs
/// only while the register is empty, so these tests clear their own rows before and after.
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class AddressesTests(ProcessingHost host) : IDisposable
{
    /// <summary>
    /// These are the fixed ObjectIds shared by the archive rows, the checks and Clear. The test
    /// rows are found and removed by these ids alone.
    /// </summary>
    const long Region = 9_710_001, Street = 9_710_002, House = 9_710_003;

    [Fact]
    public void LoadCommandStoresTheArchivesAddressesHousesAndRelations()
    {
        Clear();
        Run();

        using var db = ProcessingHost.Open();
        // The query goes through Wait with the count the load should reach, because the test does
        // not assume the rows exist when Execute returns. ORDER BY ObjectId puts Region before
        // Street, which matches "Moscow" then "Tverskaya".
        var names = ProcessingHost.Wait(() => db.Query<string>(@"SELECT ""Name"" FROM public.""Address"" WHERE ""ObjectId"" IN (:Region,:Street) ORDER BY ""ObjectId""", new { Region, Street }).ToList(), x => x.Count == 2);
        Assert.Equal(new[] { "Moscow", "Tverskaya" }, names);
        Assert.Equal("125009", ProcessingHost.Wait(() => db.QueryFirstOrDefault<string>(@"SELECT ""PostIndex"" FROM public.""Houses"" WHERE ""ObjectId""=:House", new { House }), x => x != null));
        // Each Hierarchy01 line carries two ids. The relation rows whose ObjectId is Street or
        // House are expected to number one per line, which gives 2.
        Assert.Equal(2, ProcessingHost.Wait(() => db.ExecuteScalar<int>(@"SELECT count(*) FROM public.""Relations"" WHERE ""ObjectId"" IN (:Street,:House)", new { Street, House }), x => x == 2));
    }

    [Fact]
    public void LoadCommandLeavesALoadedRegisterAsItIs()
    {
        Clear();
        using var db = ProcessingHost.Open();
        // This Region row makes the register non-empty before the load starts.
        db.Execute(@"INSERT INTO public.""Address"" (""ObjectId"",""Name"",""IsActual"",""IsActive"") VALUES (:Region,'Loaded before',true,true)", new { Region });
        Run();

        // There is no row to wait for, so a fixed pause gives the command time to act before the
        // check that nothing was added.
        Thread.Sleep(1500);
        Assert.Equal(new[] { "Loaded before" }, db.Query<string>(@"SELECT ""Name"" FROM public.""Address"" WHERE ""ObjectId"" IN (:Region,:Street)", new { Region, Street }));
        Assert.Equal(0, db.ExecuteScalar<int>(@"SELECT count(*) FROM public.""Houses"" WHERE ""ObjectId""=:House", new { House }));
    }

    void Run()
    {
        // The archive path is the command's "file" setting as given in the environment. Any old
        // archive at that path is deleted first.
        var file = Environment.GetEnvironmentVariable("commands__LoadAddressesCommand__file")!;
        File.Delete(file);
        // The using block closes the archive before the command runs, so the command reads a
        // complete file.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            Entry(zip, "AddressTypes.csv", "1;Region;1;reg", "7;Street;7;st");
            Entry(zip, "HouseTypes.csv", "2;House;0;h");
            Entry(zip, "Address01.csv", $"1;1;true;true;0;{Region};Moscow;", $"7;7;true;true;{Region};{Street};Tverskaya;");
            Entry(zip, "Houses01.csv", $";2;true;true;{Street};{House};7;125009");
            Entry(zip, "Hierarchy01.csv", $"{Region};{Street};Address", $"{Street};{House};House");
        }
        // Single requires exactly one registered command of this type.
        var command = host.Get<ICommandRegistry>().Commands.Single(x => x.CommandType == typeof(LoadAddressesCommand));
        host.Get<ICommandFactory>().Execute(command);
    }

    static void Entry(ZipArchive zip, string name, params string[] lines)
    {
        // Disposing the writer flushes the lines into the zip entry.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        foreach (var line in lines)
            writer.WriteLine(line);
    }

    static void Clear()
    {
        using var db = ProcessingHost.Open();
        db.Execute(@"DELETE FROM public.""Address"" WHERE ""ObjectId"" IN (:Region,:Street); DELETE FROM public.""Houses"" WHERE ""ObjectId""=:House;
            DELETE FROM public.""Relations"" WHERE ""ObjectId"" IN (:Street,:House)", new { Region, Street, House });
    }

    /// <summary>
    /// Clearing again on dispose leaves no test rows behind for other runs.
    /// </summary>
    public void Dispose() => Clear();
}
