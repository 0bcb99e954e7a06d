/*
 * Builds the API host: ConfigureServices registers MVC with global filters, Swagger, basic
 * authentication, repositories, HTTP clients, the socket services, dialogs and hosted services;
 * ConfigureContainer adds Autofac registrations on top; Configure assembles the request pipeline.
 * Socket requests outside the dialogs path are accepted inline and handed to Echo, which reads the
 * first frame, signs the client in by cookie or Auth message or else by device id, registers the
 * connection and answers through Apply. Echo and the lazy logger resolve their services through
 * the static Factory, so while Factory is null a socket is accepted but gets no answer and nothing
 * is logged.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Bralanor.Msa.RabbitMq.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Microsoft.Extensions.Internal;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Api.Host.Controllers.Dialogs;
using TORTELIO.Storage.Server.Api.Host.Controllers.Helpers;
using TORTELIO.Storage.Server.Api.Host.Filters;
using TORTELIO.Storage.Server.Api.Host.PermissionResolvers;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Api.Host.Services.Impl;
using TORTELIO.Storage.Server.ChatServer.Web;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using WsCommonMessage = TORTELIO.Storage.Server.ChatServer.Services.Entities.CommonChatMessage;
using WsMessageType = TORTELIO.Storage.Server.ChatServer.Services.Entities.ChatMessageType;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Locks;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Processing;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.Rabbits;
using Swashbuckle.AspNetCore.SwaggerGen;
using TORTELIO.Storage.Server.Services.Impl.Locks;
using TORTELIO.Storage.Server.Services.Impl.PermissionRoles;
using TORTELIO.Storage.Server.Services.PermissionRoles;
using TORTELIO.Dialogs.Service;
using DevGroup.CardDav;

namespace TORTELIO.Storage.Server.Api.Host
{
	internal sealed class Startup
	{
		/// <summary>
		/// Service provider read only by the socket code; Echo does nothing when it cannot resolve
		/// IWsClientRegistry and IWsMessageProcessingService from it.
		/// </summary>
		public static IServiceProvider Factory;
		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }
		/// <summary>
		/// Socket requests whose path starts with this segment (compared case-insensitively) are
		/// not accepted inline; they pass on down the pipeline.
		/// </summary>
		private static readonly PathString DialogsSocketPath = new PathString("/api/v1/dialogs/ws");
		/// <summary>
		/// Created on the first socket connection, after that connection's "Socket connection" line
		/// was attempted, so the first connection is never logged by that line.
		/// </summary>
		private ILogger _logger;

		// This method gets called by the runtime. Use this method to add services to the container.
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddHttpClient();
			services.AddSingleton<Microsoft.Extensions.Internal.ISystemClock, Microsoft.Extensions.Internal.SystemClock>();

			// Added globally, so every controller action runs these filters.
			services.AddControllers(options =>
				{
					options.Filters.Add<CrossSiteRequestFilter>();
					options.Filters.Add<PermissionAuthorizationFilter>();
					options.Filters.Add<ResolvedPermissionAuthorizationFilter>();
					options.Filters.Add<MyDocumentsRootResultFilter>();
					options.Filters.Add<MaskedResponseFieldsFilter>();
				})
				.AddNewtonsoftJson(options => {
					// The plain resolver keeps property names as declared instead of camel-casing
					// them.
					options.SerializerSettings.ContractResolver = new DefaultContractResolver();
				});
			services.AddSwaggerGen(options =>
			{
				options.UseInlineDefinitionsForEnums();
				// Several actions share a method and path (the route decides at request time); the
				// document shows the first of them.
				options.ResolveConflictingActions(apis => apis.First());
				// Models of the same name live in several namespaces.
				options.CustomSchemaIds(type => type.ToString());

				options.SwaggerDoc("v1", new OpenApiInfo { Title = "r7_storage_api", Version = "v1" });
				// The requirement below lists this scheme with no scopes, so the Swagger document
				// marks every operation as needing the Authorization token.
				var securityScheme = new OpenApiSecurityScheme()
				{
					Scheme = "Bearer",
					Name = "Authentication",
					In = ParameterLocation.Header,
					Type = SecuritySchemeType.Http,
					Description = "Authorization token",
					Reference = new OpenApiReference()
					{
						Id = "Bearer",
						Type = ReferenceType.SecurityScheme
					}
				};


				// LoadDocSwagger skips files not found next to the binaries, so each of these XML
				// documents is optional.
				LoadDocSwagger("Storage.Server.Common.xml", options);
				LoadDocSwagger("Storage.Server.Contracts.xml", options);
				LoadDocSwagger("Storage.Server.Dal.xml", options);
				LoadDocSwagger("Storage.Server.Controllers.xml", options);
				LoadDocSwagger("Storage.Server.Services.xml", options);
				LoadDocSwagger("Storage.Server.Services.Impl.xml", options);
				LoadDocSwagger("Storage.HostBase.xml", options);

				options.EnableAnnotations();
				options.AddSecurityDefinition(securityScheme.Reference.Id, securityScheme);
				options.AddSecurityRequirement(new OpenApiSecurityRequirement { { securityScheme, Array.Empty<string>() } });
			});
			// As the default scheme, BasicAuthenticationHandler runs for each request that reaches
			// UseAuthentication.
			services.AddAuthentication("BasicAuthentication")
				.AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

			// FormOptions is configured again further down; options configurations run in
			// registration order, so the later one applies on top, while MemoryBufferThreshold is
			// set only here.
			services.Configure<FormOptions>(options =>
			{
				options.ValueLengthLimit = int.MaxValue;
				options.MultipartBodyLengthLimit = int.MaxValue; // In case of multipart
				options.MemoryBufferThreshold = FormOptions.DefaultMemoryBufferThreshold;
			});

			// Assembly.Load throws when the assembly cannot be found, which stops startup;
			// AddControllersAsServices makes the container build the controllers, so their
			// dependencies must be registered here or in ConfigureContainer.
			var controllersAssembly = Assembly.Load("Storage.Server.Controllers");
			services.AddMvc().AddApplicationPart(controllersAssembly).AddApplicationPart(typeof(CardDavController).Assembly).AddControllersAsServices();

			// Singletons: one shared instance for the life of the host, so these types serve
			// concurrent requests.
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
			services.AddSingleton<IActionResultExecutor<FileStreamResultLocal>, FileStreamResultExecutorLocal>();
			// permission resolvers
			services.AddTransient<UserProfileUpdatePermissionResolver>();
			// Transient: each resolution gets a new resolver.
			services.AddTransient<UserProfilePasswordPermissionResolver>();
			services.AddTransient<UserProfileLocalePermissionResolver>();
			services.AddTransient<UserProfileSessionsPermissionResolver>();
			services.AddTransient<UserInfoReadPermissionResolver>();
			services.AddTransient<UserInfoUpdatePermissionResolver>();
			services.AddTransient<CustomerSettingsPermissionResolver>();
			services.AddTransient<EmailConfirmPermissionResolver>();

			// file upload limit
			const int maxRequestLimit = int.MaxValue;
			// Both servers get the same limit; only the one actually hosting the app reads its
			// options.
			services.Configure<IISServerOptions>(options =>
			{
				options.MaxRequestBodySize = maxRequestLimit;
			});
			services.Configure<KestrelServerOptions>(options =>
			{
				options.Limits.MaxRequestBodySize = maxRequestLimit;
			});
			services.Configure<FormOptions>(x =>
			{
				x.ValueLengthLimit = maxRequestLimit;
				x.MultipartBodyLengthLimit = maxRequestLimit;
				x.MultipartHeadersLengthLimit = maxRequestLimit;
			});


			// Named client for health checks: requests time out after 10 seconds, and the factory
			// builds a new handler after 5 minutes. The callback accepts a server certificate only
			// when errors is None.
			services.AddHttpClient("HealthClient", httpClient =>
				{
					httpClient.Timeout = TimeSpan.FromSeconds(10);
				})
				.ConfigurePrimaryHttpMessageHandler(() =>
				{
					var handler = new HttpClientHandler
					{
						ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => errors == SslPolicyErrors.None
					};
					return handler;
				})
				.SetHandlerLifetime(TimeSpan.FromMinutes(5));
			// The two singletons Echo resolves through Factory.
			RegisterWebSocket(services);
			services.AddDialogs(Configuration);
			services.AddSingleton<DialogsSocketDependencies>();

			// Hosted services start in registration order and stop in reverse; the three *Host
			// services below complete at once.
			services.AddHostedService<RabbitMqPublishQueueWorker>();

			services.AddHostedService<UserActionServiceHost>();
			services.AddHostedService<ServiceHostProcessing>();


			// ProcessRegistryService receives this instance through its constructor.
			services.AddSingleton(new ProcessInfoParams(ProcessType.WebServer));
			services.AddSingleton<ProcessRegistryService>();
			services.AddHostedService<ProcessRegistryServiceHost>();

			services.AddSingleton<global::TORTELIO.Storage.Server.Services.Impl.Federation.FederationReplicationService>();
			services.AddHostedService<FederationReplicationServiceHost>();

			// Caps how long the host waits for all hosted services to stop.
			services.Configure<HostOptions>(options =>
			{
				options.ShutdownTimeout = TimeSpan.FromSeconds(30);
			});
		}

		private static void LoadDocSwagger(string xmlFile, SwaggerGenOptions c)
		{
			// Looks only in the application's base directory.
			var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
			if (File.Exists(xmlPath))
				c.IncludeXmlComments(xmlPath);
		}

		private static void RegisterWebSocket(IServiceCollection services)
		{
			services.AddSingleton<IWsClientRegistry, WsClientRegistry>();
			services.AddSingleton<IWsMessageProcessingService, WsMessageProcessingService>();
		}


		/// <summary>
		/// Runs after ConfigureServices with Autofac; a later registration of the same service is
		/// the one Autofac resolves, so ILoggerFactory resolves to the LoggerFactory registered
		/// here.
		/// </summary>
		public void ConfigureContainer(ContainerBuilder builder)
		{
			CommonContainerInstaller.InstallServicesCommon(builder, HostBaseConstants.EsiaType);
			builder.RegisterService();
			InstallPermissionRolesCrud(builder);
			builder.RegisterType<TORTELIO.Payments.Services.RefreshPaymentMessageHandler>().As<Bralanor.Msa.Common.Services.MessageHandling.IMessageHandler<TORTELIO.Payments.Contracts.Messages.RefreshPaymentMessage>>();

			builder.RegisterType<LoggerFactory>().As<ILoggerFactory>().SingleInstance();
		}

		private static void InstallPermissionRolesCrud(ContainerBuilder builder)
		{
			// One instance for the whole container.
			builder.RegisterType<PermissionRoleService>()
				.As<IPermissionRoleService>()
				.SingleInstance();
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
		public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
		{
			// First in the pipeline so that the client address and scheme taken from
			// X-Forwarded-For and X-Forwarded-Proto are in place before later middleware reads
			// them.
			app.UseForwardedHeaders(new ForwardedHeadersOptions
			{
				ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
			});

			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}
			// Enable middleware to serve generated Swagger as a JSON endpoint.
			app.UseSwagger();
			// Enable middleware to serve swagger-ui (HTML, JS, CSS, etc.),
			// specifying the Swagger JSON endpoint.
			app.UseSwaggerUI(c =>
			{
				c.SwaggerEndpoint("/swagger/v1/swagger.json", "r7_storage_api v1");
			});
			// Keep-alive pings every 600 seconds; the 4 KB receive buffer matches the buffer Echo
			// reads the first frame into.
			var webSocketOptions = new WebSocketOptions()
			{
				KeepAliveInterval = TimeSpan.FromSeconds(600),
				ReceiveBufferSize = 4 * 1024,
};
			app.UseHsts();
			app.UseWebSockets(webSocketOptions);
			// Inline socket handler: accepts the socket, lets Echo answer the first message
			// synchronously, then keeps the request open until the client aborts, since returning
			// would end the request and with it the socket. Exceptions from Echo are logged and
			// rethrown.
			app.Use(async (context, next) =>
			{
				if (context.WebSockets.IsWebSocketRequest && !context.Request.Path.StartsWithSegments(DialogsSocketPath, StringComparison.OrdinalIgnoreCase))
				{
					var webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
					var completionSource = new TaskCompletionSource<object>();
					// The using disposes the registration when the handler leaves, whichever way
					// it leaves.
					using var abortRegistration = context.RequestAborted.Register(() => completionSource.TrySetResult(null));
					_logger?.LogInformation("Socket connection");
					try
					{
						if (_logger == null)
						{
							_logger = (Factory?.GetService(typeof(ILoggerFactory)) as ILoggerFactory)?.CreateLogger<Startup>();
						}
						Echo(context, webSocket);
					}
					catch (Exception e)
					{
						_logger?.LogError(e, "{EMessage}", e.Message);
						throw;
					}

					await completionSource.Task.ConfigureAwait(false);
				}
				else
				{
					await next().ConfigureAwait(false);
				}
			});
			// Process-wide Npgsql switch restoring its older DateTime mapping for timestamp
			// columns; it has to be set before Npgsql first reads it.
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

			app.Use(async (context, next) =>
			{
				// Set before next() so the header is present on every response that comes back
				// through here; sockets handled above do not get it.
				context.Response.Headers["X-Content-Type-Options"] = "nosniff";
				await next().ConfigureAwait(false);
			});
			// Logging sits outside error handling, and both come before routing, so exceptions
			// from routing, authentication and controllers reach ErrorHandlingMiddleware.
			app.UseMiddleware<RequestLoggingMiddleware>();
			app.UseMiddleware<ErrorHandlingMiddleware>();
			app.UseMiddleware<RequestSourceMiddleware>();
			app.UseRouting();

			// Between routing and endpoints, where endpoint routing expects CORS.
			app.UseCors(x => x.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
			app.UseAuthentication();
			app.UseAuthorization();
			// These two run after authentication and authorization and before the controller
			// endpoint.
			app.UseMiddleware<FederationProxyMiddleware>();
			app.UseMiddleware<ProhibitingPolicyVisibilityMiddleware>();
			app.UseEndpoints(endpoints =>
			{
				endpoints.MapControllers();
			});
		}

		/// <summary>
		/// Handles a socket's first message. It reads one frame of at most 4096 bytes, then picks a
		/// path: with an auth cookie or an Auth message it signs in through Process and looks the
		/// connection up by token; otherwise it registers an anonymous device connection keyed by
		/// deviceUid. Afterwards the same frame is processed as an ordinary message and the reply
		/// is sent through Apply.
		/// </summary>
		private void Echo(HttpContext context, WebSocket webSocket)
		{
			var wsClientRegistry = Factory?.GetService(typeof(IWsClientRegistry)) as IWsClientRegistry;
			var wsMessageProcessingService = Factory?.GetService(typeof(IWsMessageProcessingService)) as IWsMessageProcessingService;
			if (wsClientRegistry != null && wsMessageProcessingService != null)
			{
				var buffer = new byte[4096];
				var receiveResult = webSocket.ReceiveAsync(buffer: new ArraySegment<byte>(buffer), cancellationToken: CancellationToken.None).Result;
				WebSocketContainer container = null;
				var cookie = context.Request.Cookies[TokenResponseExtension.UiNameAuthCookie];
				// With the new-Guid fallback deviceUid is never empty, so a first message with no
				// cookie that is not of type Auth always takes the device branch.
				var deviceUid = context.Request.Cookies[TokenResponseExtension.NameDeviceUidCookie] ?? Guid.NewGuid().ToString();

				if (_logger != null && _logger.IsEnabled(LogLevel.Information))
				{
					// The cookie value itself is never logged, only "<empty>" or "***".
					_logger.LogInformation("{UiNameAuthCookie}:{AuthCookie} deviceUid:{DeviceUid}", TokenResponseExtension.UiNameAuthCookie, string.IsNullOrEmpty(cookie) ? "<empty>" : "***", deviceUid);
				}

				var commonMessage = wsMessageProcessingService.GetMessage(buffer);
				if (!string.IsNullOrWhiteSpace(cookie) || commonMessage.Type == WsMessageType.Auth)
				{
					// A cookie without an Auth message gets an empty Auth message, so Process
					// signs in by the cookie alone.
					if (commonMessage.Type != WsMessageType.Auth)
					{
						commonMessage = new WsCommonMessage
						{
							Auth = new AuthChatMessage(), Type = WsMessageType.Auth
						};
					}
					var response = wsMessageProcessingService.Process(commonMessage, null, cookie);
					// Null from Get means the sign-in failed; Apply with a null container then
					// sends the response and closes the socket.
					container = wsClientRegistry.Get(response.Token, webSocket, wsMessageProcessingService);
					if (container != null)
					{
						container = wsClientRegistry.Register(webSocket, container, wsMessageProcessingService);
						container.MessageType = receiveResult.MessageType;
					}
					else // user auth is wrong.
					{
						Apply(webSocket, null, response, receiveResult);
					}
				}
				else if (!string.IsNullOrEmpty(deviceUid))
				{
					// Device branch: reports a Connection message, registers a container with no
					// user under deviceUid and answers Success with deviceUid as the token.
					wsMessageProcessingService.Process(new WsCommonMessage { Auth = new AuthChatMessage(), Type = WsMessageType.Connection }, null, cookie);
					container = new WebSocketContainer(webSocket, null, deviceUid);
					container = wsClientRegistry.Register(webSocket, container, wsMessageProcessingService);
					container.MessageType = receiveResult.MessageType;
					// Xamarin mobile scenario
					Apply(webSocket, container, new ProcessingResponse { Status = ResponseStatus.Success, Token = deviceUid }, receiveResult);
				}

				// The first frame is processed as a normal message as well, with whichever
				// container the branches above produced (possibly null).
				var processingResponse = wsMessageProcessingService.Process(buffer, container, cookie);
				if (container != null)
				{
					container.MessageType = receiveResult.MessageType;
					Apply(webSocket, container, processingResponse, receiveResult);
				}
				else // js connection
				{
					// No container and no token: the response is sent and the socket closed; with
					// a token, Add registers the socket under it.
					if (string.IsNullOrEmpty(processingResponse.Token))
					{
						webSocket.SendAsync(new ArraySegment<byte>(processingResponse.Bytes, 0, processingResponse.Bytes.Length), receiveResult.MessageType, receiveResult.EndOfMessage, CancellationToken.None);
						webSocket.CloseAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
						return;
					}
					container = wsClientRegistry.Add(webSocket, processingResponse.Token, wsMessageProcessingService);
					if (container != null)
					{
						container.MessageType = receiveResult.MessageType;
					}

					Apply(webSocket, container, processingResponse, receiveResult);
				}
			}
		}

		/// <summary>
		/// Sends a reply. With no client container it sends the response and closes the socket;
		/// otherwise it logs the user name and sends the response, turning an empty response into a
		/// Success message that echoes the request id.
		/// </summary>
		private void Apply(WebSocket webSocket, WebSocketContainer tcpChatClient, ProcessingResponse response, WebSocketReceiveResult result)
		{
			var messageType = result.MessageType;
			// A data frame cannot be sent with the Close message type, so a reply to a Close frame
			// goes out as Binary.
			if (messageType == WebSocketMessageType.Close)
				messageType = WebSocketMessageType.Binary;
			if (tcpChatClient == null)
			{
				webSocket.SendAsync(new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length), messageType, result.EndOfMessage, CancellationToken.None);
				webSocket.CloseAsync(WebSocketCloseStatus.Empty, "", CancellationToken.None);
				return;
			}

			if (_logger != null && _logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Success:{UserName}", tcpChatClient.User?.Name);
			}
			if (response.Bytes == null || response.Bytes.Length == 0)
			{
				// Empty or missing bytes become a JSON Success message with RequestId set to
				// response.Id, UTF-8 encoded.
				var messageToDevice = JsonConvert.SerializeObject(new WsCommonMessage
				{
					RequestId = response.Id,
					Type = WsMessageType.Success
				});
				response.Bytes = Encoding.UTF8.GetBytes(messageToDevice);
			}
			 webSocket.SendAsync(new ArraySegment<byte>(response.Bytes, 0, response.Bytes.Length), messageType, result.EndOfMessage, CancellationToken.None);
		}
	}
}
