// Stand-in for the portal (KS24) that the Pages host signs users in against. The portal is a
// sign-in service and is not rebuilt: this program keeps its users in memory and answers the two
// calls the Pages host makes, for the session token in the AuthToken cookie:
//   POST /api/v1/auth       signs a user in: {email, firstName, lastName, culture?, customer?, modules?}
//                           gives {token, id} and sets the AuthToken cookie
//   GET  /api/v1/user/info  the profile of the session (Pages:ExternalUserInfoUrl)
//   GET  /api/v1/settings   the culture and the modules enabled for the session (Pages:Modules:BaseUrl)
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace PagesPortal;

public static class PortalApp
{
    sealed record User(long Id, string Email, string FirstName, string LastName, string Culture, string Customer, bool Pages, bool Forms);

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5311");
        // The portal writes its fields in PascalCase ("FirstName", "Culture", "Customer").
        builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var sessions = new ConcurrentDictionary<string, User>(StringComparer.Ordinal);

        app.MapPost("/api/v1/auth", (JsonObject body, HttpResponse response) =>
        {
            var email = (string)body["email"];
            if (string.IsNullOrWhiteSpace(email))
                return Results.BadRequest(new { error = "email is required" });
            var modules = body["modules"] as JsonObject;
            var user = new User(Random.Shared.NextInt64(1_000_000, 1_000_000_000_000), email.Trim(),
                (string)body["firstName"] ?? string.Empty, (string)body["lastName"] ?? string.Empty,
                (string)body["culture"] ?? "ru", (string)body["customer"], (bool?)modules?["pages"] ?? true, (bool?)modules?["forms"] ?? true);
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = user;
            response.Cookies.Append("AuthToken", token, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Ok(new { token, id = user.Id });
        });

        app.MapGet("/api/v1/user/info", (HttpRequest request) =>
            UserOf(request, sessions) is { } user
                ? Results.Ok(new { Id = user.Id, Email = user.Email, FirstName = user.FirstName, LastName = user.LastName, Culture = user.Culture, Customer = new { Title = user.Customer } })
                : Results.Unauthorized());

        app.MapGet("/api/v1/settings", (HttpRequest request) =>
            UserOf(request, sessions) is { } user
                ? Results.Ok(new { Culture = user.Culture, modules = new { pages = user.Pages, forms = user.Forms } })
                : Results.Unauthorized());

        return app;
    }

    static User UserOf(HttpRequest request, ConcurrentDictionary<string, User> sessions)
        => request.Cookies["AuthToken"] is { } token && sessions.TryGetValue(token, out var user) ? user : null;
}
