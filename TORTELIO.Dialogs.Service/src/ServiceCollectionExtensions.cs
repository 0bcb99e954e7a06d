/*
 * Registers the dialogs service in a dependency-injection container: it binds the "Dialogs"
 * configuration section to DialogsOptions, registers repositories, LiveKit and other clients, and
 * domain services as singletons, sets up named HTTP clients, and adds background hosted services.
 * Nothing runs here; each type is built on first resolution, and the hosted services start when
 * the host starts. The method returns the same collection, so calls can be chained.
 */
using System;
using System.Net.Http;
using TORTELIO.Dialogs.Service.Configuration;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Dialogs.Service.Maintenance;
using TORTELIO.Dialogs.Service.Options;
using TORTELIO.Dialogs.Service.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace TORTELIO.Dialogs.Service;

/// <summary>
/// DI registration for the dialogs service.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDialogs(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Makes legacy code-page encodings available to Encoding.GetEncoding for the whole
        // process, since .NET Core ships only a few encodings by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Consumers read this through IOptions<DialogsOptions>. For example, CallExtrasService
        // takes its LiveKit sub-options from it and falls back to defaults when it is missing.
        services.Configure<DialogsOptions>(configuration.GetSection("Dialogs"));
        services.AddMemoryCache();

        // Each of these lives for the container's lifetime, so none of them should depend on
        // scoped services.
        services.AddSingleton<IDialogsRepository, DialogsRepository>();
        services.AddSingleton<IPlannerRepository, PlannerRepository>();
        services.AddSingleton<IPollRepository, PollRepository>();
        services.AddSingleton<IPeopleRepository, PeopleRepository>();
        services.AddSingleton<ICallLinkRepository, CallLinkRepository>();
        services.AddSingleton<IWebhookRepository, WebhookRepository>();
        services.AddSingleton<IKs24Client, Ks24Client>();
        services.AddSingleton<IKs24Documents, Ks24Documents>();
        services.AddSingleton<IKs24Calendar, Ks24Calendar>();
        services.AddSingleton<IUserDirectory, UserDirectory>();
        services.AddSingleton<IMessageAssembler, MessageAssembler>();
        services.AddSingleton<IDialogEventPublisher, PostgresEventPublisher>();
        services.AddSingleton<ChatServiceDependencies>();
        services.AddSingleton<IChatService, ChatService>();
        services.AddSingleton<IMessageService, MessageService>();
        services.AddSingleton<ICallService, CallService>();
        services.AddSingleton<IPlannerService, PlannerService>();
        services.AddSingleton<IPollService, PollService>();
        services.AddSingleton<IPeopleService, PeopleService>();
        services.AddSingleton<ICallExtrasService, CallExtrasService>();
        services.AddSingleton<IWebhookService, WebhookService>();
        // Must be a single shared instance: MessageService writes to its channel and
        // BotCommandWorker reads from the same one.
        services.AddSingleton<BotCommandQueue>();
        services.AddHttpClient("dialogs-bot-commands", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(10);
        });
        services.AddSingleton<IConnectionRegistry, ConnectionRegistry>();
        services.AddSingleton<ILinkPreviewService, LinkPreviewService>();
        // Uses the same constant as CallExtrasService, so CreateClient(EgressClientName) gets this
        // 15-second timeout.
        services.AddHttpClient(CallExtrasService.EgressClientName, client =>
        {
            client.Timeout = TimeSpan.FromSeconds(15);
        });
        services.AddHttpClient("dialogs-link-preview")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                // Redirects are not followed by the handler itself.
                AllowAutoRedirect = false
            });

        // The generic host starts hosted services in the order they are registered.
        services.AddHostedService<PartitionMaintenanceService>();
        services.AddHostedService<EventDispatcher>();
        services.AddHostedService<PlannerWorker>();

        services.AddSingleton<RecordingImportService>();
        services.AddHostedService<RecordingImportWorker>();
        services.AddHostedService<BotCommandWorker>();

        return services;
    }
}
