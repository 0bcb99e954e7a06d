/*
 * User shown with a submission: nullable id, display name, avatar URL and email.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class SubmissionUserDto
{
    public long? Id { get; init; }

    public string DisplayName { get; init; }

    public string AvatarUrl { get; init; }

    public string Email { get; init; }
}
