/*
 * Builds the web host in three stages. ConfigureServices adds MVC with Newtonsoft JSON, a memory
 * cache, large request limits, auth and repository singletons, SAML2 and hosted services.
 * ConfigureContainer layers Autofac registrations on top. Configure orders the pipeline: forwarded
 * headers, HSTS, WebSockets, request logging, error handling, routing, CORS, auth and controllers.
 * An inline middleware takes WebSocket upgrades before routing, runs Echo's handshake, and then
 * keeps the request open until the client aborts. One AccessTokenRepository instance serves three
 * repository interfaces.
 */
using System;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.ChatServer.Web;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Auth.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Sso.Api.Host.Services;
using ITfoxtec.Identity.Saml2.MvcCore.Configuration;
using WsCommonMessage = TORTELIO.Storage.Server.ChatServer.Services.Entities.CommonChatMessage;
using WsMessageType = TORTELIO.Storage.Server.ChatServer.Services.Entities.ChatMessageType;

namespace TORTELIO.Sso.Api.Host;

public class Startup
{
    /// <summary>
    /// Static provider that Echo reads at request time; while it is null, Echo does nothing and the
    /// socket stays open with no handshake reply.
    /// </summary>
    public static IServiceProvider Factory;
    /// <summary>
    /// Set by the constructor and read by ConfigureServices to decide whether PII is logged.
    /// </summary>
    public static IWebHostEnvironment AppEnvironment { get; private set; }

    public Startup(IWebHostEnvironment env, IConfiguration configuration)
    {
        AppEnvironment = env;
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddCors();
        services.AddHttpClient();
        services.AddMemoryCache();
        services.AddSingleton<ISystemClock, SystemClock>();
        // DefaultContractResolver keeps property names as declared, without camel-casing, so JSON
        // keys match the C# names.
        services.AddControllers()
            .AddNewtonsoftJson()
            .AddNewtonsoftJson(options =>
            {
                options.SerializerSettings.ContractResolver = new DefaultContractResolver();
            });

        // 2147483647 is the same value as int.MaxValue, about 2 GiB. A MemoryBufferThreshold that
        // high keeps form bodies in memory instead of moving them to a temporary file.
        services.Configure<FormOptions>(options =>
        {
            options.ValueLengthLimit = int.MaxValue;
            options.MultipartBodyLengthLimit = 2147483647;
            options.MemoryBufferThreshold = Int32.MaxValue;
        });
        
        services.AddSingleton<IPasswordService, DefaultPasswordService>();
        services.AddSingleton<ISecuritySettings, SecuritySettings>();
        services.AddSingleton<IAuthService, AuthService>();
        // One AccessTokenRepository is built once, and the three interfaces resolve to it through
        // the factory lambdas, so token, session and connection calls share a single instance and
        // its state. Registering each interface with its own implementation type would create
        // separate instances.
        services.AddSingleton<AccessTokenRepository>();
        services.AddSingleton<IAccessTokenRepository>(provider => provider.GetRequiredService<AccessTokenRepository>());
        services.AddSingleton<IUserSessionRepository>(provider => provider.GetRequiredService<AccessTokenRepository>());
        services.AddSingleton<IConnectionRepository>(provider => provider.GetRequiredService<AccessTokenRepository>());
        services.AddSingleton<IUserRepository, UserRepository>();
        services.AddSingleton<ICustomerRepository, CustomerRepository>();
        services.AddSingleton<IDeviceRepository, DeviceRepository>();
        services.AddSingleton<IAccessRightsService, AccessRightsService>();

        // Started with the host in registration order; UserActionServiceHost returns at once.
        services.AddHostedService<Saml2ConfigurationBootstrapHostedService>();
        services.AddHostedService<UserActionServiceHost>();
        
        services.Configure<HostOptions>(options =>
        {
            // StopAsync of the hosted services may take up to 30 seconds before shutdown goes on.
            options.ShutdownTimeout = TimeSpan.FromSeconds(30);
        });

        // Shared by IIS, Kestrel and the later FormOptions block.
        var maxRequestLimit = Int32.MaxValue;

        // Each server reads only its own options, so setting both covers whichever one hosts the
        // app.
        services.Configure<IISServerOptions>(options =>
        {
            options.MaxRequestBodySize = maxRequestLimit;
        });

        services.Configure<KestrelServerOptions>(options =>
        {
            options.Limits.MaxRequestBodySize = maxRequestLimit;
        });
        
        // PII appears in IdentityModel logs only in Development. `is true` turns a null
        // AppEnvironment into false, and the flag is static, so it applies to the whole process.
        IdentityModelEventSource.ShowPII = AppEnvironment?.IsDevelopment() is true;

        services.AddSaml2("/Auth/Login");

        // Runs after the first FormOptions delegate, so these three limits win;
        // MemoryBufferThreshold keeps the earlier value.
        services.Configure<FormOptions>(x =>
        {
            x.ValueLengthLimit = maxRequestLimit;
            x.MultipartBodyLengthLimit = maxRequestLimit; 
            x.MultipartHeadersLengthLimit = maxRequestLimit;
        });
    }

    /// <summary>
    /// Registers the registry and processing service that Echo looks up through Factory.
    /// </summary>
    private static void RegisterWebSocket(IServiceCollection services)
    {
        services.AddSingleton<IWsClientRegistry, WsClientRegistry>();
        services.AddSingleton<IWsMessageProcessingService, WsMessageProcessingService>();
    }

    /// <summary>
    /// Autofac calls this after ConfigureServices, and Autofac resolves the last registration of a
    /// service. These single-instance types therefore take the place of the matching ones added
    /// above.
    /// </summary>
    public void ConfigureContainer(ContainerBuilder builder)
    {
        CommonContainerInstaller.InstallServicesCommon(builder, ContainerExtensions.EsiaType);
        builder.RegisterService();
        builder.RegisterType<LoggerFactory>().As<ILoggerFactory>().SingleInstance();
        builder.RegisterType<AuthService>().As<IAuthService>().SingleInstance();
        builder.RegisterType<AuthConfigurationService>().As<IAuthConfigurationService>().SingleInstance();
        builder.RegisterType<SecuritySettings>().As<ISecuritySettings>().SingleInstance();
        builder.RegisterType<DefaultPasswordService>().As<IPasswordService>().SingleInstance();
        builder.RegisterType<SystemClock>().As<ISystemClock>().SingleInstance();
    }

    public void Configure(
        IApplicationBuilder app,
        IWebHostEnvironment env)
    {
        // Placed first, so all later middleware sees the client IP and scheme sent by the proxy
        // rather than the proxy's own.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        });

        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // Pings every 600 s (10 minutes). The 4 KB receive size equals the buffer Echo uses.
        var webSocketOptions = new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(600),
            ReceiveBufferSize = 4 * 1024,
        };
        
        app.UseHsts();
        app.UseWebSockets(webSocketOptions);

        // Runs before routing and authentication, so upgrade requests never reach controllers.
        app.Use(async (context, next) =>
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                // The source completes only when the request is aborted, so the await below holds
                // the request, and the socket, open after Echo returns. Disposing the registration
                // on exit removes the callback from RequestAborted.
                var taskCompletionSource = new TaskCompletionSource<object>();
                using var abortRegistration = context.RequestAborted.Register(() => taskCompletionSource.TrySetResult(null));

                // Echo runs synchronously and blocks on the first receive before the await below.
                Echo(context, webSocket);
                await taskCompletionSource.Task.ConfigureAwait(false);
            }
            else
            {
                await next().ConfigureAwait(false);
            }
        });

        // Comes after the WebSocket branch, so socket traffic skips logging and error handling.
        app.UseMiddleware<Common.RequestLoggingMiddleware>();
        app.UseMiddleware<Common.ErrorHandlingMiddleware>();
        app.UseRouting();
        // Placed between UseRouting and UseEndpoints as endpoint routing requires; any origin,
        // method and header is accepted.
        app.UseCors(x => x.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => { endpoints.MapControllers(); });
    }
    
    /// <summary>
    /// Handshake for a newly accepted socket. With no token from Process, or with Add returning
    /// null, Process's reply is echoed back and the socket is closed. Otherwise a Success message
    /// carrying the request Id is sent and the socket is left open. Replies reuse the received
    /// frame's MessageType and EndOfMessage.
    /// </summary>
    private void Echo(HttpContext context, WebSocket webSocket)
    {
        var clientRegistry = Factory?.GetService(typeof(IWsClientRegistry)) as IWsClientRegistry;
        var service = Factory?.GetService(typeof(IWsMessageProcessingService)) as IWsMessageProcessingService;
        if (clientRegistry != null && service != null)
        {
            int maxBuffer = 4 * 1024;
            var buffer = new byte[maxBuffer];
            // One blocking receive, so only the first 4096 bytes of a longer message are read.
            // Process gets the full buffer, and bytes beyond arrivedMessage.Count stay zero.
            var arrivedMessage = webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            var cookie = context.Request.Cookies[TokenResponseExtension.UiNameAuthCookie];
            var response = service.Process(buffer, null, cookie);
            if (String.IsNullOrEmpty(response.Token))
            {
                webSocket.SendAsync(new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length),
                    arrivedMessage.MessageType, arrivedMessage.EndOfMessage, CancellationToken.None);
                webSocket.CloseAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
                return;
            }

            // A null container means the registry did not add the socket; it is then answered and
            // closed like the empty-token case.
            var container = clientRegistry.Add(webSocket, response.Token, service);
            if (container == null)
            {
                webSocket.SendAsync(new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length),
                    arrivedMessage.MessageType, arrivedMessage.EndOfMessage, CancellationToken.None);
                webSocket.CloseAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
                return;
            }

            Console.WriteLine("Success:" + container.User?.Name);

            var message = new WsCommonMessage
            {
                RequestId = response.Id,
                Type = WsMessageType.Success
            };
            var serializeObject = JsonConvert.SerializeObject(message);
            // Replaces Process's reply on the response object with the serialized Success message.
            response.Bytes = System.Text.Encoding.UTF8.GetBytes(serializeObject);
            webSocket.SendAsync(new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length),
                arrivedMessage.MessageType, arrivedMessage.EndOfMessage, CancellationToken.None);
        }
    }
}
