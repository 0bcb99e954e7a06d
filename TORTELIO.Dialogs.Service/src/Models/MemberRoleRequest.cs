/*
 * Body carrying the new role for a chat member.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class MemberRoleRequest
{
    public MemberRole Role { get; set; }
}
