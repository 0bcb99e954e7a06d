/*
 * Sets up the API host. ConfigureServices registers MVC with global filters and Newtonsoft JSON,
 * Swagger documents, basic authentication, request size limits, the auth and repository
 * singletons, a named health-check HTTP client, WebSocket services and background workers. Autofac
 * then runs ConfigureContainer for further registrations. Configure builds the middleware pipeline
 * in a fixed order, with an inline handler that takes over WebSocket requests before routing and
 * authentication. That handler and Echo reach services only through the static Factory provider.
 * Echo reads the first message, authenticates by UI cookie, Auth message or device id, registers
 * the socket with the client registry and replies through Apply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Bralanor.Msa.RabbitMq.Core;
using DevGroup.CardDav;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog.Extensions.Logging;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.ChatServer.Web;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Controllers.Helpers;
using TORTELIO.Storage.Server.Api.Host.Filters;
using TORTELIO.Storage.Server.Api.Host.PermissionResolvers;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Api.Host.Services.Impl;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Impl.Auth;
using TORTELIO.Storage.Server.Processing;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.AccessRights;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.PermissionRoles;
using TORTELIO.Storage.Server.Services.Impl.Rabbits;
using TORTELIO.Storage.Server.Services.Impl.Userspace;
using TORTELIO.Storage.Server.Services.PermissionRoles;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace TORTELIO.Storage.Server.Api.Host
{
    /// <summary>
    /// Start.
    /// </summary>
    public sealed class Startup
    {
        /// <summary>
        /// Static and shared by all requests; the WebSocket handler and Echo read the logger
        /// factory, client registry and processing service from it. While it is null, _logger stays
        /// null and Echo returns without replying.
        /// </summary>
        public static IServiceProvider Factory;

        /// <summary>
        /// Filled on the first WebSocket request from Factory and then reused; every use is
        /// null-conditional because it can still be null.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Instantiates a new instance of the <see cref="Startup" /> class.
        /// </summary>
        /// <param name="configuration">Configuration.</param>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Configuration.
        /// </summary>
        /// <value>The configuration.</value>
        public IConfiguration Configuration { get; }

        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">Services.</param>
        public void ConfigureServices(IServiceCollection services)
        {
            // Registers IHttpClientFactory, which CheckHealthService needs.
            services.AddHttpClient();
            // Both Microsoft.Extensions.Internal and Microsoft.AspNetCore.Authentication are
            // imported and both declare ISystemClock, so the full names pick the Internal one.
            services.AddSingleton<Microsoft.Extensions.Internal.ISystemClock, Microsoft.Extensions.Internal.SystemClock>();
            services.AddControllers(options =>
                    {
                        // Global filters apply to every controller action, including those from
                        // the application parts added below.
                        options.Filters.Add<PermissionAuthorizationFilter>();
                        options.Filters.Add<ResolvedPermissionAuthorizationFilter>();
                        options.Filters.Add<MyDocumentsRootResultFilter>();
                        options.Filters.Add<MaskedResponseFieldsFilter>();
                    })
                .AddNewtonsoftJson()
                .AddNewtonsoftJson(options =>
                {
                    // Replaces the default camelCase naming with names as declared, so JSON keys
                    // keep the C# property spelling; changing this renames every field clients
                    // see.
                    options.SerializerSettings.ContractResolver = new DefaultContractResolver();
                });

            services.AddSwaggerGen(c =>
            {
                // The "v1" name here must match the path segment in the SwaggerEndpoint call in
                // Configure.
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "r7_storage_api", Version = "v1" });

                // Describes a header named "Authentication" holding the token. Its reference id is
                // what AddSecurityDefinition and the requirement below use to attach it to every
                // operation.
                var securityDefinition = new OpenApiSecurityScheme
                {
                    Scheme = "Bearer",
                    Name = "Authentication",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Description = "Authorization token",
                    Reference = new OpenApiReference
                    {
                        Id = "Bearer",
                        Type = ReferenceType.SecurityScheme
                    }
                };

                // LoadDocSwagger skips any file that is not in the base directory, so a missing
                // file only drops its descriptions.
                LoadDocSwagger("Storage.Server.Common.xml", c);
                LoadDocSwagger("Storage.Server.Contracts.xml", c);
                LoadDocSwagger("Storage.Server.Dal", c);
                LoadDocSwagger("Storage.Server.Controllers.xml", c);
                LoadDocSwagger("Storage.Server.Services.xml", c);
                LoadDocSwagger("Storage.Server.Services.Impl.xml", c);
                LoadDocSwagger("Storage.HostBase.xml", c);

                c.EnableAnnotations();
                // The requirement below lists no scopes, which is the expected form for a
                // non-OAuth scheme.
                c.AddSecurityDefinition(securityDefinition.Reference.Id, securityDefinition);
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    { securityDefinition, new string[] { } }
                });
            });
            
            // "BasicAuthentication" becomes the default scheme that UseAuthentication runs for
            // each request, and BasicAuthenticationHandler serves it.
            services
                .AddAuthentication("BasicAuthentication")
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);
            
            // Lifts the form value and multipart body caps to int.MaxValue while keeping the
            // framework's default memory buffer threshold.
            services.Configure<FormOptions>(options =>
            {
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue;
                options.MemoryBufferThreshold = FormOptions.DefaultMemoryBufferThreshold;
            });
            
            // Loads the controllers assembly by name; if it cannot be found, startup throws.
            var myAssembly = Assembly.Load("Storage.Server.Controllers");

            // The loaded assembly and the CardDav controller's assembly become application parts
            // so MVC discovers their controllers. AddControllersAsServices makes the container
            // build controllers, so their constructor dependencies come from the registrations
            // here and in ConfigureContainer.
            services
                .AddMvc()
                .AddApplicationPart(myAssembly)
                .AddApplicationPart(typeof(DevGroup.CardDav.CardDavController).Assembly)
                .AddControllersAsServices();
            
            
            // Singletons: one instance of each serves every concurrent request for the life of the
            // process.
            services.AddSingleton<IPasswordService, DefaultPasswordService>();
            services.AddSingleton<ISecuritySettings, SecuritySettings>();
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<IAccessTokenRepository, AccessTokenRepository>();
            services.AddSingleton<IUserRepository, UserRepository>();
            services.AddSingleton<ICustomerRepository, CustomerRepository>();
            services.AddSingleton<IDeviceRepository, DeviceRepository>();
            
            services.AddSingleton<IAccessRightsService, AccessRightsService>();

            services.AddSingleton<IWebDavService, WebDavService>();
            services.AddSingleton<ICardDavService, CardDavService>();
            services.AddSingleton<IWebDavRepository, WebDavRepository>();

            // Lets the FileStreamResultLocal result type be executed by
            // FileStreamResultExecutorLocal, resolved from the container by result type.
            services.AddSingleton<IActionResultExecutor<FileStreamResultLocal>,FileStreamResultExecutorLocal>();
            
            // Self permission resolvers
            services.AddTransient<UserProfileUpdatePermissionResolver>();
            // Transient: each resolve creates a new resolver, so no instance is shared between
            // requests.
            services.AddTransient<UserProfilePasswordPermissionResolver>();
            services.AddTransient<UserProfileLocalePermissionResolver>();
            services.AddTransient<UserProfileSessionsPermissionResolver>();
            services.AddTransient<UserInfoReadPermissionResolver>();
            services.AddTransient<UserInfoUpdatePermissionResolver>();
            services.AddTransient<CustomerSettingsPermissionResolver>();
            services.AddTransient<EmailConfirmPermissionResolver>();
            
            // int.MaxValue is 2,147,483,647 bytes, about 2 GiB, far above Kestrel's default body
            // cap of 30,000,000 bytes.
            var maxRequestLimit = int.MaxValue;
            
            // IIS options apply only when the app runs in IIS, and Kestrel options only on
            // Kestrel; both are set so the cap is the same under either server.
            services.Configure<IISServerOptions>(options =>
            {
                options.MaxRequestBodySize =  maxRequestLimit;
            });

            services.Configure<KestrelServerOptions>(options =>
            {
                options.Limits.MaxRequestBodySize = maxRequestLimit;
            });
            
            // Options callbacks run in registration order, so this runs after the earlier
            // FormOptions callback. It sets the same two limits again and also raises
            // MultipartHeadersLengthLimit; the earlier MemoryBufferThreshold is kept.
            services.Configure<FormOptions>(x => {
                x.ValueLengthLimit = maxRequestLimit;
                x.MultipartBodyLengthLimit = maxRequestLimit;
                x.MultipartHeadersLengthLimit = maxRequestLimit;
            });
            
            // CheckHealthService asks for this name. With a 10 second timeout, a service that does
            // not answer in time throws there and is reported unhealthy.
            services.AddHttpClient("HealthClient", httpClient =>
            {
                httpClient.Timeout = TimeSpan.FromSeconds(10);
            });
            
            // Registers the WebSocket client registry and message processing service that Echo
            // later takes from Factory.
            RegisterWebSocket(services);
            
            // Hosted services start in registration order when the host starts and stop in reverse
            // order.
            services.AddHostedService<RabbitMqPublishQueueWorker>();
            services.AddHostedService<UserActionServiceHost>();
            services.AddHostedService<ServiceHostProcessing>();
            
            // https://learn.microsoft.com/en-us/aspnet/core/fundamentals/host/generic-host
            services.Configure<HostOptions>(options =>
                {
                    // Gives the hosted services up to 30 seconds in total to stop before their
                    // stop token is cancelled.
                    options.ShutdownTimeout = TimeSpan.FromSeconds(30);
                });

            // Created once here, with a new Guid and the current UTC time, so every process start
            // gets a different identity.
            services.AddSingleton(new HostInfo(Guid.NewGuid(), DateTime.UtcNow, HostType.ApiHost));
        }
        
        /// <summary>
        /// Подключение файлов документации
        /// </summary>
        /// <param name="xmlFile"></param>
        /// <param name="c"></param>
        private static void LoadDocSwagger(string xmlFile, SwaggerGenOptions c)
        {
            // Resolved against AppContext.BaseDirectory, not the working directory, so the XML
            // files must be deployed next to the binaries.
            var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
            if (File.Exists(xmlPath))
            {
                c.IncludeXmlComments(xmlPath);
            }
        }
        
        /// <summary>
        /// Подключение WebSocket
        /// </summary>
        /// <param name="services">Коллекция сервисов</param>
        private static void RegisterWebSocket(IServiceCollection services)
        {
            // Singletons: one registry holds every connected socket across all requests, and Echo
            // uses the same processing service for every message.
            services.AddSingleton<IWsClientRegistry, WsClientRegistry>();
            services.AddSingleton<IWsMessageProcessingService, WsMessageProcessingService>();
        }
        
        /// <summary>
        /// Configures the container.
        /// </summary>
        /// <param name="builder">Builder.</param>
        public void ConfigureContainer(ContainerBuilder builder)
        {
            // Autofac calls this after the ConfigureServices registrations are added, and for a
            // single resolve it returns the last registration, so anything registered here wins
            // over the same service above.
            CommonContainerInstaller.InstallServicesCommon(builder, HostBaseConstants.EsiaType);
            builder.RegisterService();
            InstallPermissionRolesCrud(builder);
            // Because it comes last, resolving ILoggerFactory returns this single LoggerFactory,
            // which is the instance the WebSocket handler asks Factory for.
            builder.RegisterType<LoggerFactory>().As<ILoggerFactory>().SingleInstance();
        }

        private static void InstallPermissionRolesCrud(ContainerBuilder builder)
        {
            // One PermissionRoleService is shared by all callers for the life of the container.
            builder.RegisterType<PermissionRoleService>()
                .As<IPermissionRoleService>()
                .SingleInstance();
        }

        /// <summary>
        /// Configure the specified app and env.
        /// </summary>
        /// <param name="app">App.</param>
        /// <param name="env">Env.</param>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Placed first so every later middleware, including HSTS, logging and authentication,
            // sees the client IP and scheme from X-Forwarded-For and X-Forwarded-Proto. By default
            // only loopback proxies are trusted for these headers.
            app.UseForwardedHeaders(new ForwardedHeadersOptions {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
            });

            // The detailed exception page is shown only in the Development environment.
            if (env.IsDevelopment()) {
                app.UseDeveloperExceptionPage();
            }

            // Enable middleware to serve generated Swagger as a JSON endpoint.
            app.UseSwagger();

            // Enable middleware to serve swagger-ui (HTML, JS, CSS etc.),
            // specifying the Swagger JSON endpoint.
            app.UseSwaggerUI(c =>
            {
                // The path's "v1" segment must match the document name registered in
                // AddSwaggerGen.
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "r7_storage_api v1");
            });

            // Sends a keep-alive ping every 600 seconds (10 minutes); the 4 KiB receive buffer
            // matches the buffer Echo reads into.
            var webSocketOptions = new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(600),
                ReceiveBufferSize = 4 * 1024
            };

            // Adds the Strict-Transport-Security header to HTTPS responses; by default localhost
            // is excluded.
            app.UseHsts();
            app.UseWebSockets(webSocketOptions);

            // Takes over every WebSocket request without calling next, so those requests never
            // reach the logging and error middleware, routing, CORS or authentication below; Echo
            // does its own cookie or message-based authentication.
            app.Use(async (context, next) =>
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using var webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);

                    // Completes only when the client aborts the request. Awaiting it keeps the
                    // request, and with it the socket, alive after Echo returns, while the
                    // registry keeps using the socket.
                    var taskCompletionSource = new TaskCompletionSource<object>();
                    using var abortRegistration = context.RequestAborted.Register(() => taskCompletionSource.TrySetResult(null));

                    _logger?.LogInformation("Socket connection");

                    try
                    {
                        // ??= keeps the first logger created from Factory for later connections;
                        // it stays null while Factory is null.
                        _logger ??= (Factory?.GetService(typeof(ILoggerFactory)) as ILoggerFactory)?.CreateLogger<Startup>();
                        Echo(context, webSocket);
                    }
                    catch (Exception exception)
                    {
                        _logger?.LogError(exception, "{EMessage}", exception.Message);
                        // Rethrowing skips the await below, so the using blocks dispose the abort
                        // registration and the socket on the way out.
                        throw;
                    }

                    await taskCompletionSource.Task.ConfigureAwait(false);
                }
                else
                {
                    // Ordinary HTTP requests continue down the pipeline unchanged.
                    await next().ConfigureAwait(false);
                }
            });
            
            // Postgres Legacy Timestamp Behavior
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                        
            // Middleware runs outer to inner in this order, so request logging wraps the error
            // handler, which wraps routing, CORS, authentication and the controllers.
            app.UseMiddleware<RequestLoggingMiddleware>();
            app.UseMiddleware<ErrorHandlingMiddleware>();

            // UseCors, UseAuthentication and UseAuthorization must sit between UseRouting and
            // UseEndpoints so they can see the matched endpoint's metadata.
            app.UseRouting();
            // Allows any origin, method and header; the CORS policy builder rejects
            // AllowCredentials together with AllowAnyOrigin.
            app.UseCors(x => x
                .AllowAnyOrigin()
                .AllowAnyMethod()
                .AllowAnyHeader());

            // Authentication must run before authorization so the user is set when policies are
            // checked.
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // Maps the attribute-routed controllers from this assembly and the added
                // application parts.
                endpoints.MapControllers();
            });
        }
        
        /// <summary>
        /// Обработка пакетов
        /// </summary>
        /// https://blogs.msdn.microsoft.com/webdev/2017/11/29/websockets-support-in-asp-net-core/
        /// <param name="context"></param>
        /// <param name="webSocket"></param>
        private void Echo(HttpContext context, WebSocket webSocket)
        {
            // Both services must resolve from Factory; otherwise the method sends nothing and the
            // socket waits in the handler until the client aborts.
            var tcpChatClients = Factory?.GetService(typeof(IWsClientRegistry)) as IWsClientRegistry;
            var processingService = Factory?.GetService(typeof(IWsMessageProcessingService)) as IWsMessageProcessingService;

            if (tcpChatClients != null && processingService != null)
            {
                // Reads one frame synchronously into a 4096-byte buffer. A longer message leaves
                // its remainder unread here, and GetMessage sees only the first 4096 bytes.
                var buffer = new byte[4 * 1024];

                var result = webSocket
                    .ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                    .Result;

                // Stays null until one of the branches below registers the socket.
                WebSocketContainer tcpClient = null;
                // Cookie к веб интерфейсу управления
                var uiAuthCookie = context.Request.Cookies[TokenResponseExtension.UiNameAuthCookie];
                // Идентификатор устройства
                var deviceUid = context.Request.Cookies[TokenResponseExtension.NameDeviceUidCookie] ?? Guid.NewGuid().ToString();

                // The auth cookie is logged only as *** when present or as an empty string when
                // absent, never its value.
                _logger?.LogInformation(
                    "{UiNameAuthCookie}:{AuthCookie} deviceUid:{DeviceUid}",
                    TokenResponseExtension.UiNameAuthCookie,
                    string.IsNullOrEmpty(uiAuthCookie) ? string.Empty : "***",
                    deviceUid);

                // Разбор сообщения
                var objIn = processingService.GetMessage(buffer);
                // The cookie route is taken when the UI cookie is non-blank or the first message
                // is itself an Auth message. deviceUid falls back to a new Guid when its cookie is
                // missing, so the device route below is skipped only when that cookie is present
                // but empty.
                if (!string.IsNullOrWhiteSpace(uiAuthCookie) || objIn.Type == WsMessageType.Auth)
                {
                    // With a cookie but a non-Auth first message, a blank Auth message is put in
                    // its place so authentication runs from the cookie; the original message is
                    // still processed from buffer afterwards.
                    if (objIn.Type != WsMessageType.Auth)
                    {
                        objIn  = new WsCommonMessage
                        {
                            Auth = new AuthChatMessage(),
                            Type = WsMessageType.Auth
                        };
                    }
                    // Авторизация
                    var responseAuth = processingService.Process(objIn, null, uiAuthCookie);
                    // Зарегистрировать клиента
                    tcpClient = tcpChatClients.CreateContainer(responseAuth.Token, webSocket, processingService);
                    // A null container means authentication gave no usable token, so Apply
                    // receives a null client, sends the auth response and closes the socket.
                    if (tcpClient != null)
                    {
                        // Stores the received frame's type on the container so later replies reuse
                        // Text or Binary.
                        tcpClient = tcpChatClients.CreateAndRegister(webSocket, tcpClient, processingService);
                        tcpClient.MessageType = result.MessageType;
                    }
                    else
                    {
                        Apply(webSocket, null, responseAuth, result);
                    }
                }
                else if(!string.IsNullOrEmpty(deviceUid))
                {
                    // Device route: no UI cookie and no Auth message, so the socket is registered
                    // under the device uid with a null token.
                    var responseAuth = processingService.Process(new WsCommonMessage { Auth = new AuthChatMessage(), Type = WsMessageType.DeviceUid }, null, uiAuthCookie);
                    tcpClient = new WebSocketContainer(webSocket, null, deviceUid);

                    // Зарегистрировать клиента
                    tcpClient = tcpChatClients.CreateAndRegister(webSocket, tcpClient, processingService);
                    tcpClient.MessageType = result.MessageType;

                    // Confirms the device registration by sending Success with the device uid as
                    // its token.
                    Apply(webSocket, tcpClient, new ProcessingResponse { Status = ResponseStatus.Success, Token = deviceUid }, result);
                }

                // Разбор сообщения
                var response1 = processingService.Process(buffer, tcpClient, uiAuthCookie);

                // Послать обратным клиенту посланный пакет
                if (tcpClient != null)
                {
                    // A registered client gets the reply to its first message through Apply, which
                    // keeps the socket open.
                    tcpClient.MessageType = result.MessageType;
                    Apply(webSocket, tcpClient, response1, result);
                }
                else
                {
                    // With no registered client and no token in the reply, the client is treated
                    // as unauthorised: it gets the reply and the socket is closed.
                    if (string.IsNullOrEmpty(response1.Token))
                    {
                        // Послать результат не авторизованному клиенту
                        webSocket.SendAsync(
                            new ArraySegment<byte>(response1.Bytes, 0, response1.Bytes.Length),
                            result.MessageType,
                            result.EndOfMessage,
                            CancellationToken.None);

                        // Закрыть соединение с не авторизованным клиентом
                        webSocket.CloseAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
                        // Returning here skips registration, so the handler just waits for the
                        // request to be aborted.
                        return;
                    }

                    // Регистрация авторизованного клиента
                    tcpClient = tcpChatClients.Register(webSocket, response1.Token, processingService);
                    // Register can return null; Apply then sends the reply and closes the socket.
                    if (tcpClient != null)
                    {
                        tcpClient.MessageType = result.MessageType;
                    }

                    // Послать результат авторизованному клиенту
                    Apply(webSocket, tcpClient, response1, result);
                }
            }
        }
        
        #region

        /// <summary>
        /// Применить результат разбора команды
        /// </summary>
        /// <param name="webSocket">Веб-сокет</param>
        /// <param name="tcpChatClient"></param>
        /// <param name="response"></param>
        /// <param name="result"></param>
        private void Apply(
            WebSocket webSocket,
            WebSocketContainer tcpChatClient,
            ProcessingResponse response,
            WebSocketReceiveResult result)
        {
            // SendAsync accepts only Text or Binary, so a received Close frame's type is replaced
            // with Binary for the reply.
            var messageType = result.MessageType;

            if (messageType == WebSocketMessageType.Close)
            {
                messageType = WebSocketMessageType.Binary;
            }

            // Если нет клиента, передать ответ и закрыть соединение
            if (tcpChatClient == null)
            {
                // Послать результат
                webSocket.SendAsync(
                    new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length),
                    messageType,
                    result.EndOfMessage,
                    CancellationToken.None);

                // Закрыть соединение
                webSocket.CloseAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);

                return;
            }

            // Reached only with a registered client; User may still be null, for example for a
            // container registered by device uid, hence the null check.
            _logger?.LogInformation("Success:{UserName}", tcpChatClient.User?.Name);

            // An empty reply is replaced by an Ok message carrying the request id, so a registered
            // client always gets an acknowledgement it can match to its request.
            if (response.Bytes == null || response.Bytes.Length == 0)
            {
                var body = JsonConvert.SerializeObject(new WsCommonMessage
                {
                    RequestId = response.Id,
                    Type = WsMessageType.Ok,
                });

                // Encoded as UTF-8 to match the JSON text produced just above.
                response.Bytes = Encoding.UTF8.GetBytes(body);
            }
            
            // Клиент прошел аутентификацию и зарегистрирован
            webSocket.SendAsync(
                new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length),
                messageType,
                result.EndOfMessage,
                CancellationToken.None);
        }

        #endregion
    }
}
