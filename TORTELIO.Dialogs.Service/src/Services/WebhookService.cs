/*
 * Manages chat bots stored as webhook rows. Members list, create and delete bots; external callers
 * post messages with a secret token; slash commands in chat messages are sent to a bot's own
 * http(s) address. Every bot message goes through IMessageService.DeliverAsync, authored by the
 * member who created the webhook and tagged with the bot name. Incoming posts are refused once
 * that creator is no longer a chat member. One rate limiter, keyed by webhook id, is shared by
 * incoming posts and outgoing command calls. The token URL and outgoing address are shown only to
 * admins and to the creator.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Services;

public sealed class WebhookService: IWebhookService
{
    private readonly IDialogsRepository _repository;
    private readonly IWebhookRepository _webhooks;
    private readonly IMessageService _messages;
    private readonly DialogsOptions _options;
    private readonly System.Net.Http.IHttpClientFactory _httpClients;

    /// <summary>
    /// Bounds bot names, and PostAsync also uses it as the upper bound on token length.
    /// </summary>
    private const int MaxNameLength = 64;
    private const int MaxWebhooksPerChat = 20;
    private const int MaxMessagesPerMinute = 30;
    private const int MaxUrlLength = 1024;
    /// <summary>
    /// Lowercase Latin letters, digits, '_' and '-', 1 to 32 characters. NormalizeCommand
    /// lowercases first, so '/Deploy' becomes 'deploy' and passes.
    /// </summary>
    private const string CommandPattern = "^[a-z0-9_-]{1,32}$";

    /// <summary>
    /// Name under which HandleCommandAsync asks the factory for its client.
    /// </summary>
    public const string HttpClientName = "dialogs-bot-commands";

    /// <summary>
    /// State lives in this service instance; PostAsync and HandleCommandAsync both take from it
    /// with the webhook id, so posts and command calls share one budget per bot.
    /// </summary>
    private readonly WebhookRateLimiter _rates = new(MaxMessagesPerMinute);

    public WebhookService(IDialogsRepository repository, IWebhookRepository webhooks, IMessageService messages,
        Microsoft.Extensions.Options.IOptions<DialogsOptions> options, System.Net.Http.IHttpClientFactory httpClients)
    {
        _httpClients = httpClients ?? throw new ArgumentNullException(nameof(httpClients));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _webhooks = webhooks ?? throw new ArgumentNullException(nameof(webhooks));
        _messages = messages ?? throw new ArgumentNullException(nameof(messages));
        // Missing options fall back to defaults rather than failing construction.
        _options = options?.Value ?? new DialogsOptions();
    }

    /// <summary>
    /// Any member may list the chat's bots. URLs are included for roles at or above Admin, and for
    /// bots the caller created.
    /// </summary>
    public async Task<IReadOnlyList<WebhookDto>> GetAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        var member = await RequireMemberAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        var rows = await _webhooks.GetByChatAsync(chatId, cancellationToken).ConfigureAwait(false);
        var canSeeUrl = member.Role >= (short)MemberRole.Admin;
        return rows.Select(r => ToDto(r, canSeeUrl || r.CreatedBy == user.Id)).ToList();
    }

    public async Task<WebhookDto> CreateAsync(DialogsUser user, long chatId, WebhookRequest request, CancellationToken cancellationToken)
    {
        var member = await RequireMemberAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        var chat = await _repository.GetChatAsync(chatId, cancellationToken).ConfigureAwait(false) ?? throw DialogsException.NotFound("Чат не найден");
        // In groups and channels only admins and above may add bots; in other chat types any
        // member may.
        if (ChatTypes.IsShared(chat.Type) && member.Role < (short)MemberRole.Admin)
        {
            throw DialogsException.Forbidden("Ботов добавляют администраторы");
        }

        // A null request gives a null name and fails here, so the request.Command access below
        // never sees null.
        var name = request?.Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength)
        {
            throw DialogsException.BadRequest($"Имя бота — от 1 до {MaxNameLength} символов");
        }

        // The limit counts every webhook in the chat, whoever created it.
        var existing = await _webhooks.GetByChatAsync(chatId, cancellationToken).ConfigureAwait(false);
        if (existing.Count >= MaxWebhooksPerChat)
        {
            throw DialogsException.BadRequest($"В чате не больше {MaxWebhooksPerChat} ботов");
        }

        // Command and address are checked as a pair; both empty gives a bot that only receives
        // posts.
        var (command, url) = NormalizeCommand(request.Command, request.OutgoingUrl);
        // The token is 24 random bytes written as 48 lowercase hex characters. It serves both as
        // the path secret for incoming posts and as the HMAC key for outgoing commands.
        var row = new WebhookRow
        {
            ChatId = chatId,
            Name = name,
            Token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            CreatedBy = user.Id,
            Command = command,
            OutgoingUrl = url
        };
        // The row returned by the insert, not the local one, feeds ToDto, which reads its Id and
        // CreatedAt.
        row = await _webhooks.InsertAsync(row, cancellationToken).ConfigureAwait(false);
        return ToDto(row, true);
    }

    public async Task DeleteAsync(DialogsUser user, long id, CancellationToken cancellationToken)
    {
        // The row is loaded first because membership is checked against its chat; an unknown id is
        // NotFound before any membership test.
        var row = await _webhooks.GetAsync(id, cancellationToken).ConfigureAwait(false) ?? throw DialogsException.NotFound("Бот не найден");
        var member = await RequireMemberAsync(user, row.ChatId, cancellationToken).ConfigureAwait(false);
        // The creator or any Admin-or-higher member may delete. The creator must still be a
        // member, since RequireMemberAsync runs first.
        if (row.CreatedBy != user.Id && member.Role < (short)MemberRole.Admin)
        {
            throw DialogsException.Forbidden("Удалить бота может создатель или администратор");
        }
        await _webhooks.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MessageDto> PostAsync(string token, WebhookMessageRequest request, CancellationToken cancellationToken)
    {
        // Blank tokens and tokens over 64 characters skip the lookup and end as NotFound; a
        // generated token has 48 characters. Outer spaces are trimmed for the lookup, but the
        // length test counts them.
        var row = string.IsNullOrWhiteSpace(token) || token.Length > MaxNameLength
            ? null
            : await _webhooks.FindByTokenAsync(token.Trim(), cancellationToken).ConfigureAwait(false);
        // An unknown token and a creator who has left the chat produce the same NotFound, so
        // callers cannot tell the two apart.
        if (row == null || await _repository.GetMemberAsync(row.ChatId, row.CreatedBy, cancellationToken).ConfigureAwait(false) == null)
        {
            throw DialogsException.NotFound("Вебхук не найден");
        }
        // The rate check follows the token check, so unknown tokens use no budget. It precedes
        // text validation, so rejected bodies still count.
        if (!_rates.TryTake(row.Id, DateTime.UtcNow))
        {
            throw DialogsException.BadRequest($"Не больше {MaxMessagesPerMinute} сообщений в минуту");
        }

        var text = request?.Text?.Trim();
        // The limit comes from options (10000 by default) and applies to the trimmed text.
        if (string.IsNullOrEmpty(text) || text.Length > _options.MaxMessageLength)
        {
            throw DialogsException.BadRequest($"Текст — от 1 до {_options.MaxMessageLength} символов");
        }

        var message = new NewMessage
        {
            ChatId = row.ChatId,
            AuthorId = row.CreatedBy,
            Kind = (short)MessageKind.Text,
            Text = text,
            BotName = row.Name
        };
        // Returns whatever DeliverAsync produces for the posted message.
        return await _messages.DeliverAsync(message, cancellationToken).ConfigureAwait(false);
    }

    // Нормализация пары «команда → адрес» вебхука. Если оба значения пусты, команда
    // не задаётся.
    public static (string Command, string Url) NormalizeCommand(string command, string url)
    {
        // '  /Help ' becomes 'help'. All leading slashes are removed, so '//x' gives 'x'.
        var cmd = command?.Trim().TrimStart('/').ToLowerInvariant();
        var target = url?.Trim();
        if (string.IsNullOrEmpty(cmd) && string.IsNullOrEmpty(target))
        {
            return (null, null);
        }
        // An address without a command, or a command with other characters, is rejected; the
        // one-second timeout bounds regex matching.
        if (string.IsNullOrEmpty(cmd) || !Regex.IsMatch(cmd, CommandPattern, RegexOptions.None, TimeSpan.FromSeconds(1)))
        {
            throw DialogsException.BadRequest("Команда — латиница, цифры, «_» и «-», до 32 символов");
        }
        // Once a command is set, an absolute http or https URL of at most 1024 characters is
        // required; an ftp address or a relative path fails.
        if (string.IsNullOrEmpty(target) || target.Length > MaxUrlLength
            || !Uri.TryCreate(target, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw DialogsException.BadRequest("Адрес бота — ссылка http(s)");
        }
        // Stores the normalized Uri text, which can differ from the input; for example, a bare
        // host gains a trailing slash.
        return (cmd, uri.ToString());
    }

    public async Task<IReadOnlyList<BotCommandDto>> GetCommandsAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        await RequireMemberAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        var rows = await _webhooks.GetByChatAsync(chatId, cancellationToken).ConfigureAwait(false);
        // Only bots with both a command and an outgoing address are listed; others can only
        // receive posts.
        return rows.Where(h => !string.IsNullOrEmpty(h.Command) && !string.IsNullOrEmpty(h.OutgoingUrl))
            .Select(h => new BotCommandDto { Command = h.Command, BotName = h.Name })
            .ToList();
    }

    // Реакция исходящего вебхука: найти бота по команде, отправить ему событие (подписанное
    // секретом) и, если он ответил, опубликовать текст от его имени.
    public async Task HandleCommandAsync(MessageRow message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A null result means the text is not a command, and processing ends silently.
        var command = BotCommandQueue.ParseCommand(message.Text);
        if (command == null)
        {
            return;
        }
        // Lookup is per chat, so one command name can belong to different bots in different chats.
        var hook = await _webhooks.FindByCommandAsync(message.ChatId, command, cancellationToken).ConfigureAwait(false);
        // An unknown command or an exhausted budget drops the call silently; the author is told
        // nothing.
        if (hook == null || !_rates.TryTake(hook.Id, DateTime.UtcNow))
        {
            return;
        }

        // The text field skips the command plus one leading character. For '/deploy prod' with
        // command 'deploy', Substring(7) gives ' prod', which is trimmed to 'prod'.
        var body = JsonSerializer.Serialize(new
        {
            chatId = hook.ChatId,
            messageId = message.Id,
            authorId = message.AuthorId,
            command,
            text = message.Text.Substring(command.Length + 1).Trim(),
            original = message.Text,
            threadRootId = message.ThreadRootId
        });
        // The address was already checked as absolute http(s) by NormalizeCommand. The signature
        // covers the exact serialized body, so a receiver must hash the raw bytes with its token
        // before parsing.
        using var request = new HttpRequestMessage(HttpMethod.Post, hook.OutgoingUrl)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // Подпись = HMAC-SHA256 тела секретом вебхука.
        request.Headers.Add("X-TORTELIO-Signature", Convert.ToHexString(
            System.Security.Cryptography.HMACSHA256.HashData(Encoding.UTF8.GetBytes(hook.Token), Encoding.UTF8.GetBytes(body))).ToLowerInvariant());

        var client = _httpClients.CreateClient(HttpClientName);
        // Network failures and timeouts surface as exceptions to the caller; a non-success status
        // just ends processing.
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return;
        }
        // A blank reply, or one that cannot be read, means the bot posts nothing.
        var reply = await ReadReplyAsync(response, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(reply))
        {
            return;
        }
        // An overlong reply is truncated to MaxMessageLength rather than rejected. It is posted as
        // a reply to the command message, in the same thread.
        await _messages.DeliverAsync(new NewMessage
        {
            ChatId = hook.ChatId,
            AuthorId = hook.CreatedBy,
            Kind = (short)MessageKind.Text,
            Text = reply.Length > _options.MaxMessageLength ? reply.Substring(0, _options.MaxMessageLength) : reply,
            BotName = hook.Name,
            ReplyToId = message.Id,
            ThreadRootId = message.ThreadRootId
        }, cancellationToken).ConfigureAwait(false);
    }

    // Ответ бота: {"text": "..."} либо просто текст в теле.
    private static async Task<string> ReadReplyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is trimmed first, so whitespace before '{' still counts as JSON.
        var raw = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        // Anything not starting with '{', including a JSON string or array, is used as plain text.
        if (!raw.StartsWith('{'))
        {
            return raw;
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The first property named text, in any letter case, is used only if its value is
                // a string, so {"text": 5} yields null.
                if (string.Equals(prop.Name, "text", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                {
                    return prop.Value.GetString()?.Trim();
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON that begins with '{' yields null, not the raw body.
            return null;
        }
        // An object without a string text property also yields null.
        return null;
    }

    /// <summary>
    /// A non-member gets the same NotFound as for a missing chat.
    /// </summary>
    private async Task<MemberRow> RequireMemberAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);
        return await _repository.GetMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false)
            ?? throw DialogsException.NotFound("Чат не найден");
    }

    private WebhookDto ToDto(WebhookRow row, bool withUrl)
    {
        // With WebhookUrl unset, the URL is relative: 'api/v1/dialogs/hooks/' plus the token. With
        // a template such as 'prefix/{token}', every '{token}' is replaced; a template without the
        // placeholder gives every bot the same URL.
        var publicUrl = string.IsNullOrWhiteSpace(_options.WebhookUrl)
            ? "api/v1/dialogs/hooks/" + row.Token
            : _options.WebhookUrl.Trim().Replace("{token}", row.Token, StringComparison.Ordinal);
        // CreatedAt is marked UTC without conversion, so serialized times are correct only if
        // stored values are already UTC.
        return new()
        {
            Id = row.Id,
            Name = row.Name,
            // Токен и адрес отдаются только тем, кому позволено их видеть/менять.
            Url = withUrl ? publicUrl : null,
            Command = row.Command,
            OutgoingUrl = withUrl ? row.OutgoingUrl : null,
            CreatedBy = row.CreatedBy,
            CreatedAt = DateTime.SpecifyKind(row.CreatedAt, DateTimeKind.Utc)
        };
    }
}
