/*
 * Body listing the message ids to delete in one call; the list is empty when omitted.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class DeleteMessagesRequest
{
    public List<long> MessageIds { get; set; } = new();
}
