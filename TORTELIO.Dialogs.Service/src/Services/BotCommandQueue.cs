using System.Threading.Channels;
using TORTELIO.Dialogs.Service.Data;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// In-process queue of chat messages that carry a bot command — produced by MessageService
/// right after recipients are recorded, consumed by BotCommandWorker which calls the bot.
/// </summary>
public sealed class BotCommandQueue
{
    /// <summary>
    /// When full, the oldest queued command is dropped so producers never block.
    /// </summary>
    private const int Capacity = 1000;

    /// <summary>
    /// Command keyword of the message body starting with "/x", lower-cased without the slash,
    /// or null when the body is not a command. A command is "/" followed by a letter and
    /// ASCII letters/digits — ordinary text like "/etc/hosts" is not.
    /// </summary>
    public static string? ParseCommand(string? text)
    {
        // Empty, no leading slash, or a lone "/" is not a command.
        if (string.IsNullOrEmpty(text) || text[0] != '/' || text.Length < 2)
        {
            return null;
        }

        var i = 1;
        // Underscore and hyphen also count as keyword characters, so "/set_crm" yields "set_crm".
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '-'))
        {
            i++;
        }

        // At least one keyword character, and it ends right there or at whitespace —
        // "/etc/hosts" stops at "etc" (the following "/" is neither), " /setcrm" has a leading space.
        if (i <= 1 || (i < text.Length && !char.IsWhiteSpace(text[i])))
        {
            return null;
        }

        // Example: "/SetCrm now" gives "setcrm".
        return text.Substring(1, i - 1).ToLowerInvariant();
    }

    /// <summary>
    /// A single reader is assumed; a second consumer would break the SingleReader option.
    /// </summary>
    public Channel<MessageRow> Messages { get; } = Channel.CreateBounded<MessageRow>(
        new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
}
