using Bralanor.Search.Api.Host;
using Microsoft.Extensions.Hosting;

namespace Bralanor.Search.Tests;

/// <summary>
/// Test-only entry: runs the search host from its host builder, behind the licence check of
/// Program.Main, so that tests can start cluster nodes as separate processes. Tests start it from
/// a copy of this output folder that holds the node's own settings files.
/// </summary>
public static class TestHostEntry
{
    public static void Main(string[] args) => Program.CreateHostBuilder(args).Build().Run();
}
