// Stand-in for the LiveKit media server's Egress service (room recording), for the calls the
// dialogs service (008 CallExtrasService) makes: POST twirp/livekit.Egress/StartRoomCompositeEgress,
// StopEgress and ListEgress. Requests must carry a token signed with LiveKit:ApiKey/ApiSecret that
// grants roomRecord. No media is recorded: on stop the recording file is written at the requested
// path holding the room and the recording times. Listens where --urls says (e.g. http://127.0.0.1:7880).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var apiKey = app.Configuration["LiveKit:ApiKey"] ?? throw new InvalidOperationException("LiveKit:ApiKey is not set");
var apiSecret = app.Configuration["LiveKit:ApiSecret"] ?? throw new InvalidOperationException("LiveKit:ApiSecret is not set");
var egresses = new ConcurrentDictionary<string, Egress>();

app.MapPost("/twirp/livekit.Egress/{method}", async (string method, HttpRequest request) =>
{
    if (!Authorized(request.Headers.Authorization.ToString()))
        return Error(401, "unauthenticated", "invalid token");
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
    switch (method)
    {
        case "StartRoomCompositeEgress":
            var room = (string)body["room_name"];
            var path = (string)body["file_outputs"]?[0]?["filepath"];
            if (string.IsNullOrEmpty(room) || string.IsNullOrEmpty(path))
                return Error(400, "invalid_argument", "room_name and file_outputs[0].filepath are required");
            var egress = new Egress("EG_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)), room, path, DateTimeOffset.UtcNow);
            egresses[egress.Id] = egress;
            return Results.Json(egress.ToJson());
        case "StopEgress":
            if (!egresses.TryGetValue((string)body["egress_id"] ?? string.Empty, out var stopped))
                return Error(404, "not_found", "egress not found");
            if (stopped.EndedAt == null)
            {
                stopped.EndedAt = DateTimeOffset.UtcNow;
                Directory.CreateDirectory(Path.GetDirectoryName(stopped.Path)!);
                await File.WriteAllTextAsync(stopped.Path, $"recording of room {stopped.Room} from {stopped.StartedAt:O} to {stopped.EndedAt:O}\n");
            }
            return Results.Json(stopped.ToJson());
        case "ListEgress":
            var id = (string)body["egress_id"];
            var items = egresses.Values.Where(e => string.IsNullOrEmpty(id) || e.Id == id).Select(e => e.ToJson());
            return Results.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray<JsonNode>()) });
        default:
            return Error(404, "bad_route", "no handler for " + method);
    }
});

app.Run();

// HS256 JWT issued for LiveKit:ApiKey, not expired, granting video.roomRecord.
bool Authorized(string header)
{
    var parts = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Split('.') : [];
    if (parts.Length != 3)
        return false;
    var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(apiSecret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
    if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url(parts[2])))
        return false;
    var claims = JsonNode.Parse(Base64Url(parts[1]));
    return (string)claims?["iss"] == apiKey
        && (long?)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        && (bool?)claims["video"]?["roomRecord"] == true;
}

static byte[] Base64Url(string text)
{
    var value = text.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(value.PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
}

static IResult Error(int status, string code, string message) =>
    Results.Json(new { code, msg = message }, statusCode: status);

sealed class Egress(string id, string room, string path, DateTimeOffset startedAt)
{
    public string Id { get; } = id;
    public string Room { get; } = room;
    public string Path { get; } = path;
    public DateTimeOffset StartedAt { get; } = startedAt;
    public DateTimeOffset? EndedAt { get; set; }

    // Protobuf JSON as LiveKit sends it: enum names, durations in nanoseconds.
    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["egress_id"] = Id,
            ["room_name"] = Room,
            ["status"] = EndedAt == null ? "EGRESS_ACTIVE" : "EGRESS_COMPLETE",
            ["started_at"] = StartedAt.ToUnixTimeMilliseconds() * 1_000_000
        };
        if (EndedAt is { } ended)
            json["file_results"] = new JsonArray(new JsonObject
            {
                ["filename"] = Path,
                ["duration"] = ((ended - StartedAt).Ticks * 100).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["size"] = new FileInfo(Path).Length
            });
        return json;
    }
}
