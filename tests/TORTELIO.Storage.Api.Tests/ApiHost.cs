using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The storage API host as Program builds it (Startup, the host base's container, appsettings.json)
/// on the local `storage` database and RabbitMQ that setup.sh starts.
/// </summary>
public sealed class ApiHost : WebApplicationFactory<Program>
{
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// A client that keeps no cookies (the host sets its cookies for the configured domain, not for
    /// the test server's) and gives its address as a proxy would (the test server has none).
    /// </summary>
    public HttpClient Client()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        client.DefaultRequestHeaders.Add("X-Real-IP", "127.0.0.1");
        return client;
    }

    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A user an administrator adds to a new customer, with a confirmed e-mail and a password; the
    /// customer with its default settings, or (as the default customer of a self-registration) none.
    /// </summary>
    public (User User, string Password) NewUser(bool customerSettings = true)
    {
        var title = Unique("customer");
        var customer = customerSettings
            ? Get<ICustomersService>().Add(new Customer { Title = title, Company = title })
            : Get<ICustomerRepository>().Add(new Customer { Title = title, Company = title });
        var login = Unique("user");
        var password = "Secret#" + Guid.NewGuid().ToString("N")[..6];
        var added = Get<IRegistrationService>().AddUserByAdmin(new AddAdminUserRequest
        {
            CustomerId = customer.Id,
            SkipAddCustomerIfNotExists = true,
            Login = login,
            Email = login + "@example.com",
            IsConfirmed = true,
            FirstName = "Anna",
            Surname = "Ivanova",
            Password = password
        });
        return (Get<IUserRepository>().Get(added.Id), password);
    }

    public static AuthenticationHeaderValue Basic(string login, string password) =>
        new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiHost>
{
}
