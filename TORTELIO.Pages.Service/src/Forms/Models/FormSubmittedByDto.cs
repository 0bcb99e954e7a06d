/*
 * Submitter shown on a results row; Id is nullable.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormSubmittedByDto
{
    public long? Id { get; init; }

    public string Name { get; init; }

    public string Email { get; init; }

    public string AvatarUrl { get; init; }
}
