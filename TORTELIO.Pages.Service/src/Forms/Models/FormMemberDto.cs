/*
 * One form member: user id, email, name, avatar URL and role name as a string.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormMemberDto
{
    public long UserId { get; init; }

    public string Email { get; init; }

    public string Name { get; init; }

    public string AvatarUrl { get; init; }

    public string Role { get; init; }
}
