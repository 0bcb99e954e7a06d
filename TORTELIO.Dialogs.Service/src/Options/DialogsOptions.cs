/*
 * Service settings bound from the configuration section named by SectionName, with the defaults
 * used whenever a key is absent. LiveKitOptions holds call settings, and its derived properties
 * guard against missing or non-positive values.
 */
using TORTELIO.Dialogs.Service.Configuration;

namespace TORTELIO.Dialogs.Service.Options;

public sealed class DialogsOptions
{
    public const string SectionName = "Dialogs";

    public int UserCacheMinutes { get; set; } = 10;

    public int MaxMessageLength { get; set; } = 10000;

    public int MaxGroupMembers { get; set; } = 200;

    public int MaxAttachments { get; set; } = 20;

    public int PartitionMonthsAhead { get; set; } = 2;

    /// <summary>
    /// Optional public address template for incoming webhooks. WebhookService replaces {token} in
    /// it and uses a relative api path when it is blank.
    /// </summary>
    public string WebhookUrl { get; set; }

    public LiveKitOptions LiveKit { get; set; } = new();

    public Ks24Options Ks24 { get; set; } = new();
}

// LiveKit-конфигурация звонков.
public sealed class LiveKitOptions
{
    // Публичный WebSocket-URL, на который ходит клиент (wss://...).
    public string Url { get; set; }

    // Пара ключей API, которой подписываются access-токены.
    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public int TokenTtlMinutes { get; set; } = 360;

    /// <summary>
    /// False as soon as any one of URL, key or secret is null, empty or whitespace.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Url)
        && !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ApiSecret);

    /// <summary>
    /// Non-positive minutes fall back to 360: a TokenTtlMinutes of 0 or -5 gives six hours, while
    /// 90 gives 90 minutes.
    /// </summary>
    public TimeSpan TokenTtl => TimeSpan.FromMinutes(TokenTtlMinutes > 0 ? TokenTtlMinutes : 360);

    // Путь к записям звонков.
    public string RecordingsPath { get; set; }

    // Тот же каталог, смонтированный на машине сервиса.
    public string RecordingsLocalPath { get; set; }

    public bool DeleteRecordingAfterImport { get; set; } = true;

    // Сколько живёт гостевая ссылка на встречу без учётки.
    public int GuestLinkHours { get; set; } = 24;

    // Внешний базовый адрес диалогов, с которым формируется ссылка гостя.
    public string GuestUrl { get; set; }
}
