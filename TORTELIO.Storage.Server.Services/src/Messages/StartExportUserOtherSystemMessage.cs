/*
 * Carries no data, so only its type tells it apart from other messages.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class StartExportUserOtherSystemMessage
    {
    }
}
