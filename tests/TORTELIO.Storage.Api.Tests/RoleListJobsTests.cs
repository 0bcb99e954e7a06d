using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The filtered role list through HTTP: each customer's users see the roles of their own customer.
/// </summary>
[Collection("api")]
public sealed class RoleListJobsTests
{
    readonly ApiHost _host;

    public RoleListJobsTests(ApiHost host)
    {
        _host = host;
    }

    async Task<JToken> FilteredList(AuthenticationHeaderValue auth, object request)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Role/FilteredList")
        {
            Content = new StringContent(JToken.FromObject(request).ToString(), Encoding.UTF8, "application/json")
        };
        message.Headers.Authorization = auth;
        var answer = await _host.Client().SendAsync(message);
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.StatusCode == HttpStatusCode.OK, text);
        return JToken.Parse(text);
    }

    [Fact]
    public async Task Filtered_list_gives_the_roles_of_the_callers_customer_only()
    {
        var (owner, ownerPassword) = _host.NewUser();
        var (stranger, strangerPassword) = _host.NewUser();
        var name = ApiHost.Unique("Team ");
        var role = _host.Get<IRoleRepository>().Save(new Role { Name = name, CustomerId = owner.CustomerId, Type = RoleType.Simple });
        _host.Get<IRoleRepository>().AddUserRole(owner.Id, role.Id);

        var mine = await FilteredList(ApiHost.Basic(owner.Login, ownerPassword), new { Query = name });
        Assert.Equal(1, (int)mine["TotalCount"]);
        Assert.Equal(role.Id, (long)Assert.Single(mine["Roles"])["Id"]);

        var theirs = await FilteredList(ApiHost.Basic(stranger.Login, strangerPassword), new { Query = name });
        Assert.Equal(0, (int)theirs["TotalCount"]);
        Assert.Empty(theirs["Roles"]);
    }
}
