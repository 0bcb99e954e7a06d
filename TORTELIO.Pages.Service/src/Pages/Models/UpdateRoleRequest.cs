/*
 * Request body carrying only the new role, as a string.
 */
namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class UpdateRoleRequest
{
    public string Role { get; set; }
}
