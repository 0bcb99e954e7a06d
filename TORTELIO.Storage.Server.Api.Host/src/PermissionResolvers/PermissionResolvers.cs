namespace TORTELIO.Storage.Server.Api.Host.PermissionResolvers
{
    // Permission resolvers the host registers (Startup); no filter, attribute or controller of the
    // code base asks them anything, so they have no members.
    public sealed class UserProfileUpdatePermissionResolver
    {
    }

    public sealed class UserProfilePasswordPermissionResolver
    {
    }

    public sealed class UserProfileLocalePermissionResolver
    {
    }

    public sealed class UserProfileSessionsPermissionResolver
    {
    }

    public sealed class UserInfoReadPermissionResolver
    {
    }

    public sealed class UserInfoUpdatePermissionResolver
    {
    }

    public sealed class CustomerSettingsPermissionResolver
    {
    }

    public sealed class EmailConfirmPermissionResolver
    {
    }
}
