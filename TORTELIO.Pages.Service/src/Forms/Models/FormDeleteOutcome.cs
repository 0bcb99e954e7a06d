namespace TORTELIO.Pages.Service.Forms.Models;

/// <summary>
/// Result of a delete request, so callers can report whether the form was removed, already in the
/// trash, or newly trashed.
/// </summary>
public enum FormDeleteOutcome
{
    PermanentlyDeleted,
    AlreadyInTrash,
    MovedToTrash
}
