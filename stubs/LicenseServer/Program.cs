// Plain stand-in for the licence server that the storage server calls (015 R7CommonService:
// /app/auth, /app/sku/data, /app/payment/license/issue and /download; 003 LicensesController:
// /app/licenses/...). Licences are not rebuilt: every request is refused with 403 and a JSON
// error, so no licence is ever issued, activated or found valid. Listens on http://127.0.0.1:5330
// unless --urls says otherwise.
namespace LicenseServer;

public static class LicenseServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5330");
        var app = builder.Build();
        app.Run(context => Results.Json(new { error = "licence refused", path = context.Request.Path.Value }, statusCode: 403).ExecuteAsync(context));
        return app;
    }
}
