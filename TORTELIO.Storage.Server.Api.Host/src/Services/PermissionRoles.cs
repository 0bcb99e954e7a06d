namespace TORTELIO.Storage.Server.Services.PermissionRoles
{
    /// <summary>
    /// Permission roles as Startup registers them; nothing in the code base calls them.
    /// </summary>
    public interface IPermissionRoleService
    {
    }
}

namespace TORTELIO.Storage.Server.Services.Impl.PermissionRoles
{
    public sealed class PermissionRoleService : TORTELIO.Storage.Server.Services.PermissionRoles.IPermissionRoleService
    {
    }
}
