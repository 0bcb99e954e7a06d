/*
 * Body for creating a chat: type, title, description and initial member ids, with the member list
 * empty by default.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class CreateChatRequest
{
    public ChatType Type { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public List<long> MemberIds { get; set; } = new();
}
