/*
 * Configures the web application. ConfigureServices binds the "Pages" section to options and
 * registers named HTTP clients, CORS, request size limits, Newtonsoft JSON and hosted services.
 * ConfigureContainer hands component registration to PagesContainerModule, and Configure builds
 * the middleware pipeline. The host calls these three in that order. Option values are read once
 * in ConfigureServices, so timeouts, origins and limits built into clients, CORS and Kestrel do
 * not follow later configuration changes.
 */
using Autofac;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Service.Imports;
using TORTELIO.Pages.Service.Options;

namespace TORTELIO.Pages.Api.Host;

/// <summary>
/// ASP.NET Core startup registering the pages application services and middleware.
/// </summary>
public sealed class Startup
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _environment;

    // Browser callers are limited to the configured allow-listed origins.
    private const string CorsPolicy = "pages";

    // Template assets are served with a year of immutable caching.
    private const string TemplateCacheControl = "public, max-age=31536000, immutable";

    public Startup(IConfiguration configuration, IWebHostEnvironment environment)
    {
        _configuration = configuration;
        _environment = environment;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var pagesSection = _configuration.GetSection("Pages");
        services.Configure<PagesAppOptions>(pagesSection);
        services.Configure<PagesDbOptions>(pagesSection.GetSection("Db"));
        // This is a snapshot used only while registering. When the section is missing, a default
        // PagesAppOptions is used instead of null.
        var options = pagesSection.Get<PagesAppOptions>() ?? new PagesAppOptions();

        services.AddMemoryCache();
        services.AddHttpClient("pages-solnolix", client =>
            {
                // The overall timeout is the sum of both settings, so a connect timeout of 5000 ms
                // and a read timeout of 30000 ms give 35 s for the whole call.
                client.Timeout = TimeSpan.FromMilliseconds(options.ExternalHttp.ConnectTimeoutMs + options.ExternalHttp.ReadTimeoutMs);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromMilliseconds(options.ExternalHttp.ConnectTimeoutMs)
            });

        // Document server endpoints may use self-signed TLS; certificate checks are skipped
        // only when the operator allows it.
        services.AddHttpClient("pages-docserver", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(100);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = options.DocumentServer?.AllowInvalidCertificates ?? false
                    ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                    : null
            });

        // Credentials are allowed, so origins must be listed explicitly. An empty list lets no
        // browser origin through, and preflight results are cached for one hour.
        services.AddCors(cors => cors.AddPolicy(CorsPolicy, policy => policy
            .WithOrigins(options.CorsAllowedOrigins.ToArray())
            .WithMethods("HEAD", "OPTIONS", "GET", "POST", "PUT", "PATCH", "DELETE")
            .WithHeaders("Authorization", "Content-Type", "X-Requested-With", "Accept", "Origin")
            .AllowCredentials()
            .SetPreflightMaxAge(TimeSpan.FromHours(1))));

        // Multipart bodies are capped by the configured file request size; whole request bodies
        // by the Kestrel limit below.
        services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(form =>
        {
            form.MultipartBodyLengthLimit = options.Files.MaxRequestSize;
            // Lifts the per-field limit on form values (4 MB by default), leaving the multipart
            // and Kestrel body limits as the only caps.
            form.ValueLengthLimit = int.MaxValue;
        });
        // Applies to every request body, so an upload larger than this is rejected even when it
        // fits the multipart limit.
        services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(kestrel =>
            kestrel.Limits.MaxRequestBodySize = options.MaxRequestBodySize);

        services.AddControllers()
            .AddNewtonsoftJson(json => ConfigureJson(json.SerializerSettings))
            .ConfigureApiBehaviorOptions(api =>
            {
                // Replaces the default problem-details response with the ApiErrorResponse envelope
                // built by InvalidModelState.
                api.InvalidModelStateResponseFactory = InvalidModelState;
            });
        // Hosted services are started in registration order, so migrations start before the import
        // job service.
        services.AddHostedService<MigrationHostedService>();
        services.AddHostedService<ImportJobHostedService>();
    }

    public void ConfigureContainer(ContainerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.RegisterModule<PagesContainerModule>();
    }

    public void Configure(IApplicationBuilder app)
    {
        // TLS is terminated in front of the host; forwarded headers give the request its public
        // scheme and host.
        var forwarded = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto
        };

        // Runs first so that later middleware sees the forwarded client address, host and scheme.
        // UsePathBase then moves a leading "/app" into PathBase, so "/app/api/x" is routed as
        // "/api/x", while paths without the prefix pass unchanged.
        app.UseForwardedHeaders(forwarded);
        app.UsePathBase("/app");
        app.UseMiddleware<RequestCorrelationMiddleware>();
        app.UseMiddleware<SecurityHeadersMiddleware>();
        // Everything registered after this, including CORS, authentication, the module guard,
        // static files and endpoints, throws through this middleware.
        app.UseMiddleware<ApiExceptionMiddleware>();
        // The CORS middleware answers matching preflight requests itself, so they never reach
        // authentication.
        app.UseCors(CorsPolicy);
        app.UseMiddleware<PagesAuthenticationMiddleware>();
        app.UseMiddleware<ModuleGuardMiddleware>();
        // Template files are served before routing, so an existing file path is answered without
        // reaching a controller, but only after authentication and the module guard.
        UseTemplateAssets(app);
        app.UseRouting();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }

    public static void ConfigureJson(JsonSerializerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Property PageId is written as "pageId". Dictionary keys and names set by JsonProperty
        // keep their exact spelling.
        settings.ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy
            {
                ProcessDictionaryKeys = false,
                OverrideSpecifiedNames = false
            }
        };
        settings.NullValueHandling = NullValueHandling.Include;
        // Date-like strings stay strings instead of becoming DateTime, which leaves date handling
        // to JavaDateTimeConverter. Non-integer numbers are read as double rather than decimal.
        settings.DateParseHandling = DateParseHandling.None;
        settings.FloatParseHandling = FloatParseHandling.Double;
        settings.Converters.Add(new JavaDateTimeConverter());
        // Enums are written and read as their member names instead of numbers.
        settings.Converters.Add(new StringEnumConverter());
    }

    private void UseTemplateAssets(IApplicationBuilder app)
    {
        var webRoot = Path.Combine(_environment.ContentRootPath, "wwwroot");
        // Without a wwwroot folder, no static file middleware is added at all.
        if (!Directory.Exists(webRoot)) return;

        var contentTypes = new FileExtensionContentTypeProvider();
        // Sets these two extensions explicitly, whatever the provider's built-in table contains.
        contentTypes.Mappings[".webp"] = "image/webp";
        contentTypes.Mappings[".avif"] = "image/avif";

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(webRoot),
            ContentTypeProvider = contentTypes,
            OnPrepareResponse = ctx =>
            {
                // The match is ordinal and segment-aware on the path after "/app" is removed:
                // "/templates/a.png" matches, but "/Templates" and "/templatesX" do not and keep
                // default caching.
                if (ctx.Context.Request.Path.StartsWithSegments("/templates", StringComparison.Ordinal))
                    ctx.Context.Response.Headers.CacheControl = TemplateCacheControl;
            }
        });
    }

    /// <summary>
    /// Turns model-state errors into a 400 response. If any error carries an exception, or a key
    /// starts with '$' or is empty (as with malformed JSON such as key "$.title"), the client gets
    /// the generic ERR_BAD_REQUEST. Otherwise it gets the first non-blank message with
    /// ERR_VALIDATION, or "Validation failed" when there is none.
    /// </summary>
    private static Microsoft.AspNetCore.Mvc.IActionResult InvalidModelState(Microsoft.AspNetCore.Mvc.ActionContext context)
    {
        var firstError = context.ModelState.Values
            .SelectMany(v => v.Errors)
            .Select(e => string.IsNullOrWhiteSpace(e.ErrorMessage) ? e.Exception?.Message : e.ErrorMessage)
            .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
        var hasBindingOrParseErrors = context.ModelState.Values.SelectMany(v => v.Errors).Any(e => e.Exception != null)
            || context.ModelState.Keys.Any(k => k.StartsWith('$') || k.Length == 0);
        var response = hasBindingOrParseErrors
            ? new ApiErrorResponse("Invalid request", "ERR_BAD_REQUEST")
            : new ApiErrorResponse(firstError ?? "Validation failed", "ERR_VALIDATION");
        return new Microsoft.AspNetCore.Mvc.BadRequestObjectResult(response);
    }
}
