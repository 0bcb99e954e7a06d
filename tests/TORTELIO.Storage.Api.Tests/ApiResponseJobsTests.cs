using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The common wrapper of the version 2 routes (ApiResponse) as clients read it.
/// </summary>
[Collection("api")]
public sealed class ApiResponseJobsTests
{
    readonly ApiHost _host;

    public ApiResponseJobsTests(ApiHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Refused_request_carries_the_bad_request_status_in_the_wrapper_with_its_message()
    {
        var (user, password) = _host.NewUser();
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v2/auth/ChangePassword")
        {
            Content = new StringContent(JsonConvert.SerializeObject(new { UserId = user.Id, NewPassword = "Changed#1", ConfirmPassword = "Changed#2" }), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = ApiHost.Basic(user.Login, password);
        var answer = await _host.Client().SendAsync(request);

        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        var body = JObject.Parse(await answer.Content.ReadAsStringAsync());
        Assert.Equal(400, (int)body["StatusCode"]);
        Assert.Equal(400, (int)body["Status"]);
        Assert.Equal("Password and ConfirmPassword is not equals", (string)body["Response"]["Result"]);
    }
}
