/*
 * Starts three search host nodes as separate processes on loopback ports and checks, over HTTP
 * only, that they form a cluster and act as one. ClusterFixture picks three free ports, gives each
 * node its own folder with its own settings, starts the processes, then polls the first node's
 * health until it is green with three healthy nodes. xUnit builds one fixture per test class, so
 * both facts of ClusterTests run against the same three processes and any index the first fact
 * makes stays for the second. Requests go through the fixture's Get, which throws on a non-success
 * status, or Send, which hands back status and body. WaitFor retries a condition because nodes
 * apply cluster changes at different moments. DisposeAsync kills the processes and deletes the
 * temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Bralanor.Search.Tests;

/// <summary>
/// Three search host nodes on loopback ports, each a separate process started through
/// TestHostEntry from its own copy of this output folder with its own settings files.
/// </summary>
public sealed class ClusterFixture : IAsyncLifetime
{
    /// <summary>
    /// Every node's Cluster settings carry this value, and the shard-protocol test sends it in the
    /// X-Bralanor-Cluster-Secret header, so nodes and test must agree on it.
    /// </summary>
    public const string Secret = "test-cluster-secret";
    /// <summary>
    /// The first eight hex digits of a new GUID keep fixtures from sharing a folder; node1 to node3
    /// live under it and DisposeAsync deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bralanor-cluster-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// Each started node with the text it wrote to standard output and error; the text goes into
    /// the timeout message, the process is killed on disposal.
    /// </summary>
    private readonly List<(Process Process, StringBuilder Log)> _nodes = [];

    /// <summary>
    /// Index i is node number i + 1, so Node(0) in the tests is node1.
    /// </summary>
    public List<string> Addresses { get; } = [];

    /// <summary>
    /// One client for every request of both facts; 30 seconds bounds each call.
    /// </summary>
    public HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task InitializeAsync()
    {
        var ports = Enumerable.Range(0, 3).Select(_ => FreePort()).ToList();
        Addresses.AddRange(ports.Select(x => $"http://127.0.0.1:{x}"));
        // Each node gets the other two addresses as seeds: for i = 1 (node2) they are Addresses[0]
        // and Addresses[2].
        for (var i = 0; i < 3; i++)
            _nodes.Add(StartNode(i + 1, Addresses[i], Addresses.Where((_, j) => j != i).ToList()));

        // Ready when a node sees a leader and both other nodes alive.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            // 120 attempts 500 ms apart allow about a minute; HttpRequestException covers both a
            // node that does not listen yet and a non-success status from Get, while any other
            // exception ends the wait at once.
            try
            {
                var health = await Get(Addresses[0], "api/v1/cluster/health");
                if (health.GetProperty("status").GetString() == "green" && health.GetProperty("healthyNodes").GetInt32() == 3)
                    return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(500);
        }
        // The message holds every node's log, split by "----" lines, so a failed start can be read
        // from the test output.
        throw new TimeoutException("The cluster did not form:\n" + string.Join("\n----\n", _nodes.Select(x => x.Log.ToString())));
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException on a non-2xx answer, which is what
    /// WaitFor and InitializeAsync swallow and retry.
    /// </summary>
    public async Task<JsonElement> Get(string node, string path)
    {
        var response = await Client.GetAsync($"{node}/{path}");
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string node, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, $"{node}/{path}");
        if (body != null)
            request.Content = JsonContent.Create(body);
        var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Error statuses come back as values here; an empty body gives a default JsonElement,
        // whose properties can't be read.
        return (response.StatusCode, string.IsNullOrEmpty(text) ? default : JsonDocument.Parse(text).RootElement);
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends each node's whole process tree; then up to 10 seconds are given for it
        // to exit.
        foreach (var (process, _) in _nodes)
        {
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit(10000);
            process.Dispose();
        }
        Client.Dispose();
        // An IOException, such as a file still held by a process, leaves the folder behind rather
        // than failing disposal.
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
        return Task.CompletedTask;
    }

    private (Process, StringBuilder) StartNode(int number, string address, List<string> seeds)
    {
        var folder = Path.Combine(_root, "node" + number);
        // Each process runs from its own copy so that the settings files written next are seen by
        // that node only.
        CopyOutput(AppContext.BaseDirectory, folder);
        // Host makes the node listen on its own address; all three names are initial master nodes;
        // the intervals serialize as "00:00:01", one second each.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["Bralanor.Search.Api"] = new { Host = address },
            ["Cluster"] = new
            {
                Enabled = true,
                NodeName = "node" + number,
                PublishAddress = address,
                SeedHosts = seeds,
                InitialMasterNodes = new[] { "node1", "node2", "node3" },
                Secret,
                DiscoveryInterval = "00:00:01",
                ReconcileInterval = "00:00:01"
            }
        }));
        // The index folder sits inside the node folder, so no two nodes share index files.
        File.WriteAllText(Path.Combine(folder, "searchServiceManager.json"),
            JsonSerializer.Serialize(new { IndexFolder = Path.Combine(folder, "indexes"), SegmentPositionFields = "*" }));

        // DOTNET_HOST_PATH names the dotnet executable when it is set; otherwise "dotnet" is
        // looked up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The node runs the test assembly copied into its own folder, with that folder as working
        // directory.
        start.ArgumentList.Add(Path.Combine(folder, "Bralanor.Search.Tests.dll"));
        var log = new StringBuilder();
        var process = Process.Start(start)!;
        // Output and error events can arrive on different threads, so both handlers lock the same
        // builder.
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        // Reading starts after the handlers are attached; without asynchronous reading a full
        // output pipe could stall the node.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return (process, log);
    }

    /// <summary>
    /// The files of the output folder and its runtimes folder; index folders of other tests are
    /// left behind.
    /// </summary>
    private static void CopyOutput(string source, string target)
    {
        // Only top-level files are copied, plus the runtimes subtree below; File.Copy without
        // overwrite needs the fresh target that each fixture's new root gives.
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        var runtimes = Path.Combine(source, "runtimes");
        if (Directory.Exists(runtimes))
        {
            foreach (var file in Directory.GetFiles(runtimes, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the runtimes/... layout under the target folder.
                var copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port; it is read and the listener is stopped,
    /// so the node can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// IClassFixture hands both facts the same ClusterFixture instance and its running nodes.
/// </summary>
public sealed class ClusterTests(ClusterFixture cluster) : IClassFixture<ClusterFixture>
{
    private string Node(int i) => cluster.Addresses[i];

    [Fact]
    public async Task Nodes_form_a_cluster_that_indexes_searches_moves_shards_and_changes_voters()
    {
        // Node1's view of the leader is kept and the wait lasts until node3 names the same
        // non-null leader.
        string leader = null;
        await WaitFor(async () =>
        {
            leader = (await cluster.Get(Node(0), "api/v1/cluster/state")).GetProperty("leaderName").GetString();
            return leader != null && leader == (await cluster.Get(Node(2), "api/v1/cluster/state")).GetProperty("leaderName").GetString();
        });
        Assert.NotNull(leader);
        Assert.Equal(2, (await cluster.Get(Node(1), "api/v1/cluster/nodes")).GetArrayLength());
        var metrics = await cluster.Get(Node(1), "api/v1/cluster/metrics");
        Assert.Equal(3, metrics.EnumerateArray().Count(x => x.GetProperty("reachable").GetBoolean()));

        // Any node takes the index creation and hands it to the leader.
        var create = await cluster.Send(HttpMethod.Post, Node(1), "api/v1/cluster/indexes", new { Name = "books", ShardCount = 2, Replicas = 1 });
        Assert.Equal(HttpStatusCode.OK, create.Status);
        // Two shards with one replica each make two copies per shard, four in all over three
        // nodes, which is what AllStarted waits for.
        await WaitFor(async () => AllStarted(await cluster.Get(Node(0), "api/v1/cluster/routing?index=books")));

        var documents = new
        {
            Items = new object[]
            {
                new { Id = "b1", Fields = new[] { new { Name = "Title", Value = "Война и мир" }, new { Name = "Text", Value = "роман о войне" } } },
                new { Id = "b2", Fields = new[] { new { Name = "Title", Value = "War and Peace" }, new { Name = "Text", Value = "a novel about war" } } },
                new { Id = "b3", Fields = new[] { new { Name = "Title", Value = "Anna Karenina" }, new { Name = "Text", Value = "a novel about love" } } }
            }
        };
        var indexed = await cluster.Send(HttpMethod.Post, Node(2), "api/v1/cluster/indexes/books/documents", documents);
        Assert.Equal(HttpStatusCode.OK, indexed.Status);
        Assert.Equal(3, indexed.Body.GetProperty("count").GetInt32());
        // "novel" is in the Text of b2 and b3 only; "войне" matches b1 only, each search going to
        // a different node.
        Assert.Equal(["b2", "b3"], await Search(Node(0), "novel"));
        Assert.Equal(["b1"], await Search(Node(1), "войне"));
        var got = await cluster.Send(HttpMethod.Post, Node(1), "api/v1/cluster/indexes/books/documents/get", new { Ids = new[] { "b1", "b3" } });
        Assert.Equal(HttpStatusCode.OK, got.Status);
        // Only the presence of b3 in the answer's text is checked, not the fields or the absence
        // of other ids.
        Assert.Contains("b3", got.Body.ToString());

        Assert.Equal(HttpStatusCode.OK, (await cluster.Send(HttpMethod.Post, Node(0), "api/v1/cluster/indexes/books/documents/delete", new { Ids = new[] { "b2" } })).Status);
        // After deleting b2 through node1, a search through node3 finds only b3.
        Assert.Equal(["b3"], await Search(Node(2), "novel"));

        // A copy moves to the node that has none of that shard.
        var routing = await cluster.Get(Node(0), "api/v1/cluster/routing?index=books");
        // The first shard has two copies on three nodes, so exactly one node lacks it and Single
        // succeeds; with holders [node1, node3] the copy moves from node3 to node2.
        var shard = routing.GetProperty("shards")[0];
        var holders = shard.GetProperty("copies").EnumerateArray().Select(x => x.GetProperty("nodeName").GetString()).ToList();
        var from = holders.Last();
        var to = new[] { "node1", "node2", "node3" }.Except(holders).Single();
        var move = await cluster.Send(HttpMethod.Post, Node(0), $"api/v1/cluster/indexes/books/shards/{shard.GetProperty("shard").GetInt32()}/move", new { From = from, To = to });
        Assert.Equal(HttpStatusCode.OK, move.Status);
        // The wait ends once the target copy is Started; whether the source copy is gone is not
        // checked.
        await WaitFor(async () =>
        {
            var copies = (await cluster.Get(Node(0), "api/v1/cluster/routing?index=books")).GetProperty("shards")[0].GetProperty("copies");
            return copies.EnumerateArray().Any(x => x.GetProperty("nodeName").GetString() == to && x.GetProperty("state").GetString() == "Started");
        });
        Assert.Equal(["b3"], await Search(Node(1), "novel"));

        // Removing node3 as voter and adding it back leaves three voters at the end of the fact.
        var removed = await cluster.Send(HttpMethod.Delete, Node(0), "api/v1/cluster/voters/node3");
        Assert.Equal(HttpStatusCode.OK, removed.Status);
        await WaitFor(async () => Voters(await cluster.Get(Node(1), "api/v1/cluster/state")) == 2);
        Assert.Equal(HttpStatusCode.OK, (await cluster.Send(HttpMethod.Put, Node(0), "api/v1/cluster/voters/node3")).Status);
        await WaitFor(async () => Voters(await cluster.Get(Node(1), "api/v1/cluster/state")) == 3);
    }

    /// <summary>
    /// The same shard search is sent first without the secret header, expecting 401, then with it.
    /// </summary>
    [Fact]
    public async Task Shard_protocol_needs_the_cluster_secret_and_unknown_indexes_are_not_found()
    {
        var search = new { IndexName = "nosuch", Shard = 0, Request = new { Query = "novel", Field = "*", Count = 10 } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await cluster.Send(HttpMethod.Post, Node(0), "api/v1/cluster/internal/shard/search", search)).Status);
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Node(0)}/api/v1/cluster/internal/shard/search") { Content = JsonContent.Create(search) };
        request.Headers.Add("X-Bralanor-Cluster-Secret", ClusterFixture.Secret);
        // With the secret the call is taken; this node holds no copy of that shard.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await cluster.Client.SendAsync(request)).StatusCode);

        // The error body reads as ErrorMessage and the write answer as success, so these asserts
        // depend on the property casing each endpoint answers with.
        var missing = await cluster.Send(HttpMethod.Get, Node(1), "api/v1/cluster/indexes/nosuch/search?text=novel");
        Assert.Equal(HttpStatusCode.NotFound, missing.Status);
        Assert.Contains("nosuch", missing.Body.GetProperty("ErrorMessage").GetString());
        var write = await cluster.Send(HttpMethod.Post, Node(1), "api/v1/cluster/indexes/nosuch/documents",
            new { Items = new[] { new { Id = "x", Fields = new[] { new { Name = "Text", Value = "x" } } } } });
        Assert.Equal(HttpStatusCode.Conflict, write.Status);
        Assert.False(write.Body.GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await cluster.Send(HttpMethod.Get, Node(1), "api/v1/cluster/routing?index=nosuch")).Status);
    }

    /// <summary>
    /// Get throws on a non-success status; ids are sorted so that the asserts don't depend on hit
    /// order.
    /// </summary>
    private async Task<string[]> Search(string node, string text)
    {
        var result = await cluster.Get(node, "api/v1/cluster/indexes/books/search?text=" + Uri.EscapeDataString(text));
        return result.GetProperty("hits").EnumerateArray().Select(x => x.GetProperty("ID").GetString()).OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// Exactly two copies per shard are required, matching Replicas = 1 in the creation request.
    /// </summary>
    private static bool AllStarted(JsonElement routing) => routing.GetProperty("shards").EnumerateArray()
        .All(s => s.GetProperty("copies").GetArrayLength() == 2 && s.GetProperty("copies").EnumerateArray().All(c => c.GetProperty("state").GetString() == "Started"));

    private static int Voters(JsonElement state) => state.GetProperty("voters").GetArrayLength();

    /// <summary>
    /// Followers apply the cluster state a little after the leader, so a node may not know yet
    /// what the leader already answered (404 meanwhile).
    /// </summary>
    private static async Task WaitFor(Func<Task<bool>> condition)
    {
        // 120 attempts 250 ms apart give about 30 seconds; HttpRequestException, including a 404
        // from Get, means try again, any other exception fails at once.
        for (var i = 0; i < 120; i++)
        {
            try
            {
                if (await condition())
                    return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(250);
        }
        Assert.Fail("The cluster did not reach the expected state");
    }
}
