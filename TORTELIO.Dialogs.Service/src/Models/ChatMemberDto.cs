/*
 * One member as listed in a chat: identity and contact fields, role in that chat, and the last
 * message id they have read.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class ChatMemberDto
{
    public long UserId { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    // Должность сотрудника.
    public string Position { get; set; }

    public MemberRole Role { get; set; }

    public long LastReadMessageId { get; set; }
}
