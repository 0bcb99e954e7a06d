/*
 * Request body naming a user and the role to grant.
 */
namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class GrantRoleRequest
{
    public long? UserId { get; set; }
    public string Role { get; set; }
}
