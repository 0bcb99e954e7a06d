/*
 * User found while sharing, with CurrentRole holding an existing role on the form as a string.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class ShareSearchUserDto
{
    public long UserId { get; init; }

    public string FullName { get; init; }

    public string Email { get; init; }

    public string AvatarUrl { get; init; }

    public string CurrentRole { get; init; }
}
