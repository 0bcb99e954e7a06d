/*
 * Sets up the web host. ConfigureServices registers MVC with Newtonsoft JSON, request-size limits,
 * the SSO and repository singletons, SAML2 and two hosted services. ConfigureContainer then adds
 * Autofac registrations, and Configure builds the middleware pipeline. WebSocket requests are
 * caught by an inline middleware ahead of logging, routing and authentication and handed to Echo.
 * Echo reads one handshake message, asks the message-processing service for a token and registers
 * the socket with the client registry. Echo finds both services through the static Factory
 * provider, which nothing in this class assigns; while it is null, Echo does nothing.
 */
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http; 
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Serialization;
using TORTELIO.Sso.Api.Host.Common;
using TORTELIO.Sso.Api.Host.Services;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.ChatServer.Web;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Auth.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Internal;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Server.ChatServer;
using TORTELIO.Storage.Server.Services.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using ITfoxtec.Identity.Saml2.MvcCore.Configuration;
using Microsoft.AspNetCore.Http.Features;
using TORTELIO.Storage.HostBase.Data;
using ITfoxtec.Identity.Saml2;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;

namespace TORTELIO.Sso.Api.Host;

public class Startup
{    
    /// <summary>
    /// Provider that Echo resolves the WebSocket services from at request time. It is static, so
    /// one value serves every request; while it is null, each socket handshake does nothing and the
    /// connection waits until the client aborts.
    /// </summary>
    public static IServiceProvider Factory;

    /// <summary>
    /// Static, so it stays readable without the Startup instance; each construction overwrites it.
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
        services.AddCors();             // Add CORS support
        services.AddHttpClient();

        services.AddSingleton<ISystemClock, SystemClock>();  // Нужен для авторизации               
        
        // DefaultContractResolver keeps property names exactly as declared instead of camel-casing
        // them, so JSON keys match the C# property names.
        services.AddControllers()
            .AddNewtonsoftJson()
            .AddNewtonsoftJson(options =>
            {
                options.SerializerSettings.ContractResolver = new DefaultContractResolver();
            });

        // int.MaxValue is 2147483647, about 2 GiB, so form values and multipart bodies are
        // practically unbounded here. A MemoryBufferThreshold of that size keeps buffered form
        // bodies in memory rather than moving them to a temporary file.
        services.Configure<FormOptions>(options =>
        {
            options.ValueLengthLimit = int.MaxValue;
            options.MultipartBodyLengthLimit = int.MaxValue;
            options.MemoryBufferThreshold = int.MaxValue;
        });

        // Singletons in the default container; ConfigureContainer registers several of these
        // services again through Autofac.
        services.AddSingleton<IPasswordService, DefaultPasswordService>();      
        services.AddSingleton<ISecuritySettings, SecuritySettings>();
        services.AddSingleton<IAuthService, AuthService>();       

        services.AddSingleton<IAccessTokenRepository, AccessTokenRepository>();
        services.AddSingleton<IUserRepository, UserRepository>();
        services.AddSingleton<ICustomerRepository, CustomerRepository>();
        services.AddSingleton<IDeviceRepository, DeviceRepository>();

        services.AddSingleton<IAccessRightsService, AccessRightsService>();          

        // Hosted services are started in registration order when the host starts;
        // UserActionServiceHost returns at once.
        services.AddHostedService<Saml2ConfigurationBootstrapHostedService>();
        services.AddHostedService<UserActionServiceHost>();

        services.Configure<HostOptions>(option =>
        {
            // Hosted services get up to 30 seconds to finish StopAsync before shutdown goes on.
            option.ShutdownTimeout = TimeSpan.FromSeconds(30);
        });

        // One limit shared by IIS, Kestrel and the second FormOptions block below.
        var maxRequestLimit = int.MaxValue;

        // Each server reads only its own options, so setting both covers whichever one hosts the
        // app.
        services.Configure<IISServerOptions>(options =>
        {
            options.MaxRequestBodySize = maxRequestLimit;
        });

        services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
        {
            options.Limits.MaxRequestBodySize = maxRequestLimit;
        });

        IdentityModelEventSource.ShowPII = true;

        // Registers SAML2 support with /Auth/Login as the login path.
        services.AddSaml2(
             "/Auth/Login",
             true);

        // Configure delegates run in registration order, so this one runs after the block above
        // and its three values are final. MemoryBufferThreshold keeps the value from the first
        // block.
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
    /// Autofac calls this after ConfigureServices, so these registrations come later than the ones
    /// above. When a single instance is resolved, Autofac uses the last registration of a service,
    /// so these types are the ones resolved for the auth, settings, password and clock services.
    /// </summary>
    public void ConfigureContainer(ContainerBuilder builder)
    {
        CommonContainerInstaller.InstallServicesCommon(builder, ContainerExtensions.EsiaType);
        ContainerExtensions.RegisterService(builder);

        builder.RegisterType<Microsoft.Extensions.Logging.LoggerFactory>().As<Microsoft.Extensions.Logging.ILoggerFactory>().SingleInstance(); 

        builder.RegisterType<AuthService>().As<IAuthService>().SingleInstance();
        builder.RegisterType<AuthConfigurationService>().As<IAuthConfigurationService>().SingleInstance();
        builder.RegisterType<SecuritySettings>().As<ISecuritySettings>().SingleInstance();
        builder.RegisterType<DefaultPasswordService>().As<IPasswordService>().SingleInstance();
        builder.RegisterType<SystemClock>().As<ISystemClock>().SingleInstance();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        
        // Placed first, so every later middleware sees the client address and scheme from
        // X-Forwarded-For and X-Forwarded-Proto instead of those of the proxy.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
        });

        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // Sends pings every 600 s (10 minutes) to keep idle sockets open. The 4 KB receive buffer
        // matches the buffer Echo reads the first message into.
        var options = new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(600),
            ReceiveBufferSize = 4 * 1024,
        };

        app.UseHsts();
        app.UseWebSockets(options);

        // Runs ahead of routing and authentication, so WebSocket upgrades never reach controllers
        // or the auth middleware.
        app.Use(async (context, next) =>
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                var webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);               

                // Completed only when the client aborts the request. Awaiting it keeps the
                // request, and with it the accepted socket, alive after Echo returns.
                var task = new TaskCompletionSource<object>();
                context.RequestAborted.Register(() => task.TrySetResult(null));

                // Echo is synchronous and blocks this thread on the first receive before the await
                // below.
                Echo(context, webSocket);

                await task.Task.ConfigureAwait(false);            
            }
            else
            {
                await next().ConfigureAwait(false);
            }
        });

        // Comes after the WebSocket branch, so socket requests bypass request logging and the
        // error-handling middleware.
        app.UseMiddleware<RequestLoggingMiddleware>();  
        app.UseMiddleware<ErrorHandlingMiddleware>();

        app.UseRouting();

        // Sits between UseRouting and UseEndpoints, as endpoint-aware CORS requires; any origin,
        // method and header is allowed.
        app.UseCors(x => x.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());

        // Authentication runs before authorization so that authorization sees the signed-in user.
        app.UseAuthentication();
        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });
    }

    /// <summary>
    /// Handles the first message of a new socket, and the token returned by Process decides the
    /// outcome. If the token is empty, Process's reply bytes are sent and the socket is closed. If
    /// Register returns null, the same happens. Otherwise a Success message carrying the request Id
    /// is sent and the socket stays open. Every reply copies the MessageType and EndOfMessage of
    /// the received frame.
    /// </summary>
    private void Echo(HttpContext context, WebSocket webSocket)
    {
        var clientRegistry = Factory?.GetService(typeof(IWsClientRegistry)) as IWsClientRegistry;
        var processService = Factory?.GetService(typeof(IWsMessageProcessingService)) as IWsMessageProcessingService;

        if (clientRegistry != null && processService != null)
        {
            var buffer = new byte[4 * 1024];
            // Blocks on one receive, so a longer message is cut to its first 4096 bytes. Process
            // gets the whole buffer, so the bytes past receiveResult.Count are zero.
            var receiveResult = webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            var value = context.Request.Cookies[TokenResponseExtension.UiNameAuthCookie];
            var result = processService.Process(buffer, null, value);
            if (string.IsNullOrEmpty(result.Token))
            {
                webSocket.SendAsync(new ArraySegment<byte>(result.Bytes, 0, result.Bytes.Length),
                    receiveResult.MessageType, receiveResult.EndOfMessage, CancellationToken.None);
                webSocket.CloseAsync(WebSocketCloseStatus.Empty, string.Empty, CancellationToken.None);
                return;
            }
            // A null result means the registry did not take the socket, which is then answered and
            // closed as in the empty-token case.
            var registered = clientRegistry.Register(webSocket, result.Token, processService);
            if (registered == null)
            {
                webSocket.SendAsync(new ArraySegment<byte>(result.Bytes, 0, result.Bytes.Length),
                    receiveResult.MessageType, receiveResult.EndOfMessage, CancellationToken.None);
                webSocket.CloseAsync(WebSocketCloseStatus.Empty, string.Empty, CancellationToken.None);
            }
            else
            {
                Console.WriteLine("Success:" + registered.User?.Name);
                var jsonRequest =
                    Newtonsoft.Json.JsonConvert.SerializeObject(new WsCommonMessage
                    {
                        RequestId = result.Id,
                        Type = WsMessageType.Success
                    });
                // Overwrites Bytes on the result object with the serialized Success message before
                // sending.
                result.Bytes = Encoding.UTF8.GetBytes(jsonRequest);
                webSocket.SendAsync(new ArraySegment<byte>(result.Bytes, 0, result.Bytes.Length),
                    receiveResult.MessageType, receiveResult.EndOfMessage, CancellationToken.None);
            }
        }
    }
}
