using Autofac;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.CommonServices;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Contacts;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Impl.Confirms;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Services.Auth.Tests;

[Collection("auth")]
public sealed class ResolveTests
{
    readonly AuthHost _host;

    public ResolveTests(AuthHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Resolving each interface builds its whole dependency chain, and Autofac throws only then if
    /// a dependency is missing. A service added to AuthHost belongs in this list too.
    /// </summary>
    [Theory]
    [InlineData(typeof(IAuthService))]
    [InlineData(typeof(IPasswordService))]
    [InlineData(typeof(ISecuritySettings))]
    [InlineData(typeof(ICsCryptoStorageService))]
    [InlineData(typeof(IRegistrationService))]
    [InlineData(typeof(ICustomersService))]
    [InlineData(typeof(ICustomerSettingsService))]
    [InlineData(typeof(ICommonSettingsService))]
    [InlineData(typeof(IUserSettingsService))]
    [InlineData(typeof(IModuleUrlDataService))]
    [InlineData(typeof(IUserActionService))]
    [InlineData(typeof(IUserQuotaService))]
    [InlineData(typeof(IAvatarManager))]
    [InlineData(typeof(IDeviceManager))]
    [InlineData(typeof(IConfirmService))]
    [InlineData(typeof(IChatUserManager))]
    [InlineData(typeof(IContactManager))]
    [InlineData(typeof(IContactAccessService))]
    [InlineData(typeof(IClientApplicationTypesManager))]
    [InlineData(typeof(ILicenseService))]
    [InlineData(typeof(IApiService))]
    [InlineData(typeof(IUserPositionsService))]
    public void Service_is_built_from_the_registered_services(Type service)
    {
        Assert.NotNull(_host.Container.Resolve(service));
    }
}
