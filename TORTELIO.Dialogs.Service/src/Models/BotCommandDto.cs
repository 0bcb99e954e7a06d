/*
 * Built by WebhookService.GetCommandsAsync only from webhooks that have both a command and an
 * outgoing address.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Команда бота в форме чата: имя команды и бот, который её исполняет.
public sealed class BotCommandDto
{
    public string Command { get; set; }

    public string BotName { get; set; }
}
