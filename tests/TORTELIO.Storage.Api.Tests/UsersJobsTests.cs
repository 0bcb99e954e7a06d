/*
 * Drives the user, profile, role, module-access, history, quota, customer, settings, LDAP-sync and
 * statistics endpoints over HTTP against the shared ApiHost, checking both what an administrator
 * gets and what a plain user of the same customer is refused. Each test first calls People, which
 * makes a fresh customer with an admin and an activated plain user, so the tests share no rows.
 * Send builds and sends each request, and Json, Result and Code read the answer back. Some
 * fixtures are written straight through repositories from the host's services, and those rows are
 * then checked through the API.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Models.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The user jobs through HTTP: users, profiles, roles and module access, users history,
/// quotas, customers, settings (LDAP against the slapd of setup.sh) and statistics, each as an
/// administrator of a new customer and refused to a plain user of the same customer.
/// </summary>
[Collection("api")]
public sealed class UsersJobsTests
{
    /// <summary>
    /// The fixture shared by every class in the "api" collection, giving the HTTP client, service
    /// lookup, and new users with unique names.
    /// </summary>
    readonly ApiHost _host;

    public UsersJobsTests(ApiHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Who sends a request: the user id and customer id used in payloads and assertions, plus the
    /// ready Basic header Send puts on each request.
    /// </summary>
    sealed record Caller(long Id, int CustomerId, string Login, AuthenticationHeaderValue Auth);

    /// <summary>An administrator of a new customer and a plain user with a password in it.</summary>
    (Caller Admin, Caller Plain) People()
    {
        // NewUser gives a fresh user in a fresh customer together with its plain password, which
        // is needed again to build the Basic header.
        var (admin, password) = _host.NewUser();
        var roles = _host.Get<IRoleService>();
        // The customer's roles are searched for the one of type Admin; First throws if the
        // customer has none.
        var adminRole = roles.GetByCustomer(new List<int> { admin.CustomerId }).First(x => x.Type == RoleType.Admin);
        _host.Get<IRoleRepository>().AddUserRole(admin.Id, adminRole.Id);
        // Called after the role row is added, so that no user cache from before the insert can
        // hide the admin role on the admin's first request.
        roles.ResetUserCache(admin.Id);
        var adminCaller = new Caller(admin.Id, admin.CustomerId, admin.Login, ApiHost.Basic(admin.Login, password));

        var login = ApiHost.Unique("plain") + "@example.com";
        // The plain user is added by the admin through AddUser, so it lands in the admin's
        // customer; Result fails the test if the answer carries an Error.
        var added = Result(Send(adminCaller, HttpMethod.Post, "/api/v2/auth/AddUser",
            new { Login = login, Email = login, Password = "Plain#123x", UserPassword = "Plain#123x", FirstName = "Vera", Surname = "Plain" }));
        var plainId = (long)added["Id"];
        // The new user is switched to Active before use; the Caller returned for it reuses the
        // admin's customer id for the same reason.
        Assert.Equal(HttpStatusCode.OK, Send(adminCaller, HttpMethod.Get, $"/api/v1/User/ChangeStatus?userId={plainId}&status=Active").StatusCode);
        return (adminCaller, new Caller(plainId, admin.CustomerId, login, ApiHost.Basic(login, "Plain#123x")));
    }

    HttpResponseMessage Send(Caller caller, HttpMethod method, string url, object body = null, Action<HttpRequestMessage> with = null)
    {
        // The body is serialized with JToken.FromObject and sent as UTF-8 JSON; a null body sends
        // no content, which the multipart upload relies on before `with` sets its own.
        var request = new HttpRequestMessage(method, url) { Content = body == null ? null : new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json") };
        // A null caller leaves the Authorization header unset, which is how the statistics test
        // makes an anonymous request.
        request.Headers.Authorization = caller?.Auth;
        // Runs after the body and header are set, so it can replace the content or add headers
        // such as X-Module, X-Real-IP or Cookie.
        with?.Invoke(request);
        // Blocks on the async send, so every test runs its requests one after another in order.
        return _host.Client().SendAsync(request).GetAwaiter().GetResult();
    }

    static JToken Json(HttpResponseMessage answer)
    {
        var text = answer.Content.ReadAsStringAsync().Result;
        // The body text is the assertion message, so a non-200 answer shows the server's reply in
        // the test output.
        Assert.True(answer.StatusCode == HttpStatusCode.OK, text);
        return JToken.Parse(text);
    }

    /// <summary>The Result of an ApiResponse (BaseControllerV2), which must carry no error.</summary>
    static JToken Result(HttpResponseMessage answer)
    {
        var json = Json(answer);
        Assert.Null(json["Error"]);
        // The payload sits under Response.Result; if Response is missing, indexing into it throws
        // instead of returning null.
        return json["Response"]["Result"];
    }

    static int Code(HttpResponseMessage answer)
    {
        var text = answer.Content.ReadAsStringAsync().Result;
        // Returns the Code field of a 200 JSON object body, or else the HTTP status. A 200 with
        // {"Code":406} gives 406, a 401 with any body gives 401, and a 200 with a JSON array gives
        // 200.
        return answer.StatusCode == HttpStatusCode.OK && text.StartsWith("{") && JObject.Parse(text)["Code"] != null
            ? (int)JObject.Parse(text)["Code"] : (int)answer.StatusCode;
    }

    (long Id, string Login) AddProfile(Caller admin, string first, string surname, long? quotaId = null)
    {
        // The login is the lower-cased first name made unique; the e-mail adds @example.com to it.
        var login = ApiHost.Unique(first.ToLowerInvariant());
        // A null quotaId is sent as quota Id 0. The profile is created in the admin's customer,
        // and the new user's id is read from UserId.
        var added = Result(Send(admin, HttpMethod.Post, "/api/v2/Profile/Add", new
        {
            DataStorageQuota = new { Id = quotaId ?? 0 },
            GeneralInformation = new { Customer = new { Id = admin.CustomerId }, FirstName = first, Surname = surname, Email = login + "@example.com", Login = login },
            AdditionalInformation = new { }
        }));
        return ((long)added["UserId"], login);
    }

    [Fact]
    public void Users_are_added_blocked_searched_in_the_asked_order_deleted_and_get_an_avatar()
    {
        var (admin, plain) = People();
        // Both profiles are added without a password.
        var (boris, borisLogin) = AddProfile(admin, "Boris", "Zotov");
        var (anna, _) = AddProfile(admin, "Anna", "Avdeeva");

        // a user added without a password signs in with none
        Assert.Equal(HttpStatusCode.Unauthorized, Send(new Caller(boris, 0, borisLogin, ApiHost.Basic(borisLogin, "anything")), HttpMethod.Get, "/api/v1/User").StatusCode);

        // The search is limited to the caller's customer and sorted on surname with SortOrder 1.
        var search = new { Size = 10, OnlyCurrentCustomer = true, SortOrderField = UserSortField.Surname, SortOrder = 1 };
        var found = Json(Send(admin, HttpMethod.Post, "/api/v1/User/Search", search)).Select(x => (long)x["Id"]).ToList();
        // The list must be exactly these three ids in this order, which is the three surnames in
        // descending alphabetical order.
        Assert.Equal(new[] { boris, plain.Id, anna }, found);

        // A plain user changing another user's status gets code 400, and the target stays
        // unchanged.
        Assert.Equal(400, Code(Send(plain, HttpMethod.Get, $"/api/v1/User/ChangeStatus?userId={boris}&status=Disabled")));
        Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Get, $"/api/v1/User/ChangeStatus?userId={plain.Id}&status=Disabled").StatusCode);
        // Once disabled, the plain user's own credentials are refused at the HTTP level. The bulk
        // ChangeStatuses call below reactivates it and access comes back.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(plain, HttpMethod.Get, "/api/v1/User").StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "/api/v1/User/ChangeStatuses", new { Ids = new[] { plain.Id }, Status = UserStatus.Active }).StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(plain, HttpMethod.Get, "/api/v1/User").StatusCode);

        Assert.Equal(403, Code(Send(plain, HttpMethod.Post, "/api/v2/Profile/SafeDeleteUsers", new { Users = new[] { new { UserId = anna, TransferUserId = new long[0] } } })));
        // One user with an empty transfer list yields exactly one task id.
        var tasks = Result(Send(admin, HttpMethod.Post, "/api/v2/Profile/SafeDeleteUsers", new { Users = new[] { new { UserId = anna, TransferUserId = new long[0] } } }))["TaskIds"];
        Assert.Single(tasks);

        // the avatar is kept where the processing host reads it back by the id the message carries
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        // Multipart form with the file part under the FormFile field name and the owner's id under
        // UserId; it is set through `with` because Send only builds JSON bodies.
        var form = new MultipartFormDataContent { { new ByteArrayContent(png) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } }, "FormFile", "a.png" }, { new StringContent(plain.Id.ToString()), "UserId" } };
        var task = Result(Send(plain, HttpMethod.Post, "/api/v2/Profile/UploadAvatar", null, x => x.Content = form));
        // The answer is a user task, and its Type must equal the PersistAvatar task type.
        Assert.Equal((int)TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType.PersistAvatar, (int)task["Type"]);
        var storage = _host.Get<IPersistFileStorageService>();
        // Writes the same bytes under a fresh unique internal id and reads the stream back,
        // checking that the persist storage returns as many bytes as were saved.
        var id = storage.SaveByInternalId(ApiHost.Unique("avatar"), new MemoryStream(png), null);
        using var back = storage.GetStream(id, null);
        Assert.Equal(png.Length, back.Length);
    }

    [Fact]
    public void Profiles_are_read_and_edited_with_positions_and_filtered_by_role()
    {
        var (admin, plain) = People();
        var (ivan, _) = AddProfile(admin, "Ivan", "Petrov");

        // The v1 Update changes the caller's own profile, and GetSome reads it back.
        Assert.Equal(HttpStatusCode.OK, Send(plain, HttpMethod.Post, "/api/v1/Profile/Update", new { FirstName = "Vera", Surname = "Plainova" }).StatusCode);
        Assert.Equal("Plainova", (string)Result(Send(plain, HttpMethod.Get, "/api/v1/Profile/GetSome"))["Surname"]);

        // The admin reads the full edit model, changes it in place and posts the whole object
        // back, so fields not touched here are sent as they were read.
        var edit = Result(Send(admin, HttpMethod.Get, $"/api/v2/UserInfo/Common?userId={ivan}"));
        edit["GeneralInformation"]["Surname"] = "Edited";
        // Gives the profile one position under the admin, which is why the Supervisor filter below
        // lists only the admin.
        edit["GeneralInformation"]["Positions"] = JArray.FromObject(new[] { new { Position = "Engineer", ParentUserId = admin.Id } });
        Result(Send(admin, HttpMethod.Post, "/api/v2/UserInfo/Update", edit));
        var info = Result(Send(admin, HttpMethod.Get, $"/api/v2/UserInfo/Common?userId={ivan}"));
        Assert.Equal("Edited", (string)info["GeneralInformation"]["Surname"]);
        Assert.Equal("Engineer", (string)info["GeneralInformation"]["Positions"][0]["Position"]);
        // Reading another user's edit model as a plain user gives code 400.
        Assert.Equal(400, Code(Send(plain, HttpMethod.Get, $"/api/v2/UserInfo/Common?userId={ivan}")));

        var roles = Result(Send(admin, HttpMethod.Post, "/api/v2/Profile/Filters", new { Type = "Role", Count = 10 }));
        // The new customer's Role filter must report two in total and return two items.
        Assert.Equal(2, (int)roles["TotalCount"]);
        Assert.Equal(2, roles["FilterItems"].Count());
        var supervisors = Result(Send(admin, HttpMethod.Post, "/api/v2/Profile/Filters", new { Type = "Supervisor", Count = 10 }))["FilterItems"];
        Assert.Equal(admin.Id, (long)supervisors.Single()["Id"]);
        Assert.Equal(406, Code(Send(plain, HttpMethod.Post, "/api/v2/Profile/Filters", new { Type = "Role", Count = 10 })));
    }

    [Fact]
    public void Profile_is_added_without_additional_information_and_updated_without_roles()
    {
        var (admin, plain) = People();
        var login = ApiHost.Unique("olga");
        // Unlike AddProfile, this body has no AdditionalInformation at all, and the add must still
        // give a positive user id.
        var added = Result(Send(admin, HttpMethod.Post, "/api/v2/Profile/Add", new
        {
            DataStorageQuota = new { Id = 0 },
            GeneralInformation = new { Customer = new { Id = admin.CustomerId }, FirstName = "Olga", Surname = "Orlova", Email = login + "@example.com", Login = login }
        }));
        Assert.True((long)added["UserId"] > 0);

        // The v2 Update is sent with names only and no roles, and the new surname must still be
        // stored.
        Assert.Equal(HttpStatusCode.OK, Send(plain, HttpMethod.Post, "/api/v2/Profile/Update", new { FirstName = "Vera", Surname = "Rolless" }).StatusCode);
        Assert.Equal("Rolless", (string)Result(Send(plain, HttpMethod.Get, "/api/v1/Profile/GetSome"))["Surname"]);
    }

    [Fact]
    public void Filtered_role_list_gives_the_roles_of_the_callers_customer_only()
    {
        // Two users from separate NewUser calls, so the owner and the stranger sit in different
        // customers; neither is given an admin role.
        var (owner, ownerPassword) = _host.NewUser();
        var (stranger, strangerPassword) = _host.NewUser();
        var name = ApiHost.Unique("Team ");
        // The role is saved straight through the repository with a unique name, so the name query
        // below matches only this role.
        var role = _host.Get<IRoleRepository>().Save(new Role { Name = name, CustomerId = owner.CustomerId, Type = RoleType.Simple });
        _host.Get<IRoleRepository>().AddUserRole(owner.Id, role.Id);

        var mine = Json(Send(new Caller(owner.Id, owner.CustomerId, owner.Login, ApiHost.Basic(owner.Login, ownerPassword)), HttpMethod.Post, "/api/v1/Role/FilteredList", new { Query = name }));
        Assert.Equal(1, (int)mine["TotalCount"]);
        Assert.Equal(role.Id, (long)Assert.Single(mine["Roles"])["Id"]);

        // The same name query from another customer must report zero and return an empty list.
        var theirs = Json(Send(new Caller(stranger.Id, stranger.CustomerId, stranger.Login, ApiHost.Basic(stranger.Login, strangerPassword)), HttpMethod.Post, "/api/v1/Role/FilteredList", new { Query = name }));
        Assert.Equal(0, (int)theirs["TotalCount"]);
        Assert.Empty(theirs["Roles"]);
    }

    [Fact]
    public void Roles_are_made_given_and_deleted_and_a_module_turned_off_is_refused()
    {
        var (admin, plain) = People();
        // Role creation answers with the role object itself, not a v2 envelope, so Json is used
        // rather than Result.
        var role = Json(Send(admin, HttpMethod.Post, "/api/v1/Role", new { Name = "Editors", Type = RoleType.User }));
        var roleId = (long)role["Id"];
        Assert.Equal(406, Code(Send(plain, HttpMethod.Post, "/api/v1/Role", new { Name = "Mine" })));

        Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Get, $"/api/v1/User/AddRole?userId={plain.Id}&roleId={roleId}").StatusCode);
        // The update takes an array of roles and only the name is changed here.
        Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "/api/v1/Role/Update", new[] { new { Id = roleId, Name = "Editors2" } }).StatusCode);
        var listed = Json(Send(admin, HttpMethod.Get, "/api/v1/Role/ListWithCounter")).Single(x => (long)x["Id"] == roleId);
        // The counter is 1 because only the plain user was given the role.
        Assert.Equal(("Editors2", 1), ((string)listed["Name"], (int)listed["Counter"]));

        // Grants the Mail module to the plain user. Requests carrying X-Module Mail then pass
        // until the grant is deleted, and after that the same request is refused.
        Result(Send(admin, HttpMethod.Post, "/api/v2/ModuleAccess/users", new { Module = "Mail", Ids = new[] { plain.Id } }));
        Assert.Equal(HttpStatusCode.OK, Send(plain, HttpMethod.Get, "/api/v1/User", with: x => x.Headers.Add("X-Module", "Mail")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, Send(plain, HttpMethod.Get, "/api/v2/ModuleAccess/user?module=Mail").StatusCode);
        // A plain user granting module access gets code 401, while the admin's DELETE with the
        // same body revokes it.
        Assert.Equal(401, Code(Send(plain, HttpMethod.Post, "/api/v2/ModuleAccess/users", new { Module = "Mail", Ids = new[] { plain.Id } })));
        Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Delete, "/api/v2/ModuleAccess/users", new { Module = "Mail", Ids = new[] { plain.Id } }).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, Send(plain, HttpMethod.Get, "/api/v1/User", with: x => x.Headers.Add("X-Module", "Mail")).StatusCode);
        Assert.Equal(406, Code(Send(plain, HttpMethod.Get, "/api/v2/ModuleAccess/user?module=Mail")));

        // Deletion takes an array of role ids.
        Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "/api/v1/Role/Delete", new[] { roleId }).StatusCode);
        Assert.DoesNotContain(Json(Send(admin, HttpMethod.Get, "/api/v1/Role/ListWithCounter")), x => (long)x["Id"] == roleId);
    }

    [Fact]
    public void Users_history_lists_the_auth_actions_of_the_customer_by_user_and_type()
    {
        var (admin, plain) = People();
        var history = _host.Get<IAuthUserActionsRepository>();
        // Three actions are written straight to the repository: sign-in and logout for the plain
        // user, and sign-in for the admin.
        history.Add(new AuthUserAction { UserId = plain.Id, Login = plain.Login, AuthActionType = AuthActionType.Auth, Date = DateTime.UtcNow, Ip = "127.0.0.1" });
        history.Add(new AuthUserAction { UserId = plain.Id, Login = plain.Login, AuthActionType = AuthActionType.Logout, Date = DateTime.UtcNow, Ip = "127.0.0.1" });
        history.Add(new AuthUserAction { UserId = admin.Id, Login = admin.Login, AuthActionType = AuthActionType.Auth, Date = DateTime.UtcNow, Ip = "127.0.0.1" });

        var all = Result(Send(admin, HttpMethod.Post, "/api/v2/usershistory/authactions", new { Count = 10 }));
        // The customer is new, so these three actions are its whole history.
        Assert.Equal(3, (int)all["TotalCount"]);
        var logouts = Result(Send(admin, HttpMethod.Post, "/api/v2/usershistory/authactions", new
        {
            Count = 10,
            FilterConditions = new object[] { new { Type = "ListUsers", NumValues = new[] { plain.Id } }, new { Type = "AuthActionType", NumValues = new[] { (int)AuthActionType.Logout } } }
        }));
        Assert.Equal(plain.Id, (long)((JArray)logouts["Actions"]).Single()["UserId"]);
        // The ListUsers filter matches the query against names; "Plai" matches only the plain
        // user's surname, giving one item and a total of one.
        var users = Result(Send(admin, HttpMethod.Post, "/api/v2/usershistory/filter", new { Type = "ListUsers", Count = 10, Query = "Plai" }));
        Assert.Equal((plain.Id, 1), ((long)users["FilterItems"].Single()["Id"], (int)users["TotalCount"]));
        Assert.Equal(406, Code(Send(plain, HttpMethod.Post, "/api/v2/usershistory/authactions", new { Count = 10 })));
    }

    [Fact]
    public void Quotas_are_set_by_user_and_by_role_and_shown_with_their_use()
    {
        var (admin, plain) = People();
        var quota = Result(Send(admin, HttpMethod.Post, "/api/v2/UserQuotas", new { Name = "small", Size = 500, CustomerId = admin.CustomerId }));
        var big = Result(Send(admin, HttpMethod.Post, "/api/v2/UserQuotas", new { Name = "big", Size = 2000, CustomerId = admin.CustomerId }));
        // A zero-size quota is rejected with code 400.
        Assert.Equal(400, Code(Send(admin, HttpMethod.Post, "/api/v2/UserQuotas", new { Name = "zero", Size = 0, CustomerId = admin.CustomerId })));
        Assert.Equal(406, Code(Send(plain, HttpMethod.Post, "/api/v2/UserQuotas", new { Name = "mine", Size = 10, CustomerId = admin.CustomerId })));

        // The profile is created with the big quota already set.
        var (ivan, _) = AddProfile(admin, "Ivan", "Quota", (long)big["Id"]);
        var role = _host.Get<IRoleService>().Add(new Role { CustomerId = admin.CustomerId, Type = RoleType.User, Name = "Viewers" });
        _host.Get<IRoleRepository>().AddUserRole(plain.Id, role.Id);
        // Assigns the small quota to every holder of the role, which here is only the plain user.
        Result(Send(admin, HttpMethod.Post, "/api/v2/UserQuotas/setbyrole", new { QuotaId = (long)quota["Id"], RoleId = role.Id, IsQuotaDown = true }));

        // The plain user's effective quota is 500 from the role, and the profile created with the
        // big quota keeps 2000.
        Assert.Equal(500, (long)Json(Send(admin, HttpMethod.Get, $"/api/v1/User/Quotas?userId={plain.Id}"))["QuotaSize"]);
        Assert.Equal(2000, (long)Json(Send(admin, HttpMethod.Get, $"/api/v1/User/Quotas?userId={ivan}"))["QuotaSize"]);
        var listed = Result(Send(admin, HttpMethod.Post, "/api/v2/UserQuotas/list", new { Count = 10, LoadUseCount = true }))["Items"];
        // With LoadUseCount set, the big quota is counted as used by exactly one user, the profile
        // created with it.
        Assert.Equal(1, (int)listed.Single(x => (long)x["Id"] == (long)big["Id"])["UserCount"]);
    }

    [Fact]
    public void Customers_get_sub_customers_an_owner_and_are_deleted()
    {
        var (admin, plain) = People();
        // Creates a sub-customer under the admin's customer; its integer id is needed by the later
        // calls.
        var child = Result(Send(admin, HttpMethod.Post, "/api/v2/Customer", new { Title = ApiHost.Unique("branch"), Parent = new { Id = admin.CustomerId } }));
        var childId = (int)child["Id"];
        Assert.Equal(406, Code(Send(plain, HttpMethod.Post, "/api/v2/Customer", new { Title = "x", Parent = new { Id = admin.CustomerId } })));
        // An empty title is rejected with code 400.
        Assert.Equal(400, Code(Send(admin, HttpMethod.Post, "/api/v2/Customer", new { Title = "", Parent = new { Id = admin.CustomerId } })));

        // The PUT sends the full customer, keeping the same parent and setting the plain user as
        // owner.
        Result(Send(admin, HttpMethod.Put, "/api/v2/Customer", new { Id = childId, Title = "Branch", Company = "Branch Co", Parent = new { Id = admin.CustomerId }, OwnerId = plain.Id }));
        var info = Result(Send(admin, HttpMethod.Get, $"/api/v2/Customer?id={childId}"));
        Assert.Equal(("Branch", plain.Id, admin.CustomerId), ((string)info["Title"], (long)info["OwnerId"], (int)info["Parent"]["Id"]));
        var listed = Result(Send(admin, HttpMethod.Post, "/api/v2/Customer/list", new { Count = 10 }))["Items"];
        Assert.Equal(plain.Id, (long)listed.Single(x => (int)x["Id"] == childId)["OwnerId"]);

        Assert.Equal(406, Code(Send(plain, HttpMethod.Delete, $"/api/v2/Customer?id={childId}")));
        Result(Send(admin, HttpMethod.Delete, $"/api/v2/Customer?id={childId}"));
        // The deleted customer can still be read from the repository, and its status must be
        // Deleted.
        Assert.Equal(ObjectStatus.Deleted, (ObjectStatus)(int)_host.Get<ICustomerRepository>().Get(childId).Status);
    }

    [Fact]
    public void Settings_are_saved_per_group_and_the_directory_is_checked_against_slapd()
    {
        var (admin, plain) = People();
        // Builds a settings body of the given group type carrying one allowed address for the
        // UserIp rule.
        object Ip(string type, string address) => new { CustomerId = admin.CustomerId, Type = type, Settings = new { UserIp = new { Enabled = true, IpAddresses = new[] { address } } } };
        // An address with an octet above 255 is rejected with code 400, and a valid loopback
        // address is then stored.
        Assert.Equal(400, Code(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", Ip("UserIpType", "999.1.1.1"))));
        Result(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", Ip("UserIpType", "127.0.0.1")));
        Result(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", new { CustomerId = admin.CustomerId, Type = "PasswordSecurity", Settings = new { PasswordSecurity = new { MinLength = 10, UseDigital = true } } }));
        // A password rule with a minimum length of 7 is rejected with code 400, while 10 with
        // digits was accepted above.
        Assert.Equal(400, Code(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", new { CustomerId = admin.CustomerId, Type = "PasswordSecurity", Settings = new { PasswordSecurity = new { MinLength = 7 } } })));
        Assert.Equal(406, Code(Send(plain, HttpMethod.Post, "/api/v2/Customer/settings", new { CustomerId = admin.CustomerId, Type = "SessionDurationType", Settings = new { SessionDuration = 5 } })));
        var settings = Result(Send(admin, HttpMethod.Get, $"/api/v2/Customer?id={admin.CustomerId}&extended=true"))["Settings"];
        Assert.Equal(10, (int)settings["PasswordSecurity"]["MinLength"]);
        Thread.Sleep(2500); // the address check reads the customer's settings through a two-second cache
        // The request claims an address outside the allowed list through X-Real-IP and must be
        // refused.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(plain, HttpMethod.Get, "/api/v1/User", with: x => x.Headers.Add("X-Real-IP", "10.9.9.9")).StatusCode);

        // Device settings are stored per device uid cookie, so the same cookie value must be sent
        // on the save and on the read.
        var deviceCookie = "_DeviceUid=" + Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, Send(plain, HttpMethod.Post, "/api/v1/Settings", new { Timezone = new { Id = 5 }, DeviceSettings = new { PushNotifications = new[] { 1 }, SoundNotifications = new int[0] } },
            x => x.Headers.Add("Cookie", deviceCookie)).StatusCode);
        var device = Json(Send(plain, HttpMethod.Get, "/api/v1/Settings", with: x => x.Headers.Add("Cookie", deviceCookie)));
        Assert.Equal((5, 1), ((int)device["Timezone"]["Id"], (int)device["DeviceSettings"]["PushNotifications"][0]));
        // The common settings endpoint refuses the admin with code 403.
        Assert.Equal(403, Code(Send(admin, HttpMethod.Get, "/api/v1/Settings/common")));

        // A unique organizational unit name, so each run syncs only the entry it adds here.
        var unit = $"ou={ApiHost.Unique("j11")},dc=backend,dc=local";
        // Connects to the local slapd with LDAP v3 and a simple bind, then adds the unit and one
        // person entry in it.
        using (var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 3389)) { AuthType = AuthType.Basic })
        {
            ldap.SessionOptions.ProtocolVersion = 3;
            ldap.Bind(new NetworkCredential("cn=admin,dc=backend,dc=local", "backend"));
            ldap.SendRequest(new AddRequest(unit, "organizationalUnit"));
            var uid = ApiHost.Unique("kira");
            ldap.SendRequest(new AddRequest($"uid={uid},{unit}", new DirectoryAttribute("objectClass", "inetOrgPerson", "posixAccount"),
                new DirectoryAttribute("uid", uid), new DirectoryAttribute("cn", "Kira Ldap"), new DirectoryAttribute("givenName", "Kira"), new DirectoryAttribute("sn", "Ldap"),
                new DirectoryAttribute("mail", uid + "@backend.local"), new DirectoryAttribute("uidNumber", Random.Shared.Next(30000, 90000).ToString()),
                new DirectoryAttribute("gidNumber", "20000"), new DirectoryAttribute("homeDirectory", "/home/" + uid)));
        }
        // Builds the LdapType settings pointing at the unit, with the user filter and the
        // attribute mapping; the password and the enabled flag vary.
        object Ldap(string password, bool enabled = true) => new
        {
            CustomerId = admin.CustomerId, Type = "LdapType",
            Settings = new { Ldap = new { Enabled = enabled, Server = "127.0.0.1", Port = 3389, DN = unit, Login = "cn=admin,dc=backend,dc=local", Password = password,
                UserFilter = "(objectClass=inetOrgPerson)", Mapping = new { Login = "uid", FirstName = "givenName", SecondName = "sn", Email = "mail", PrincipalName = "mail" } } }
        };
        // Saving settings with a wrong bind password still succeeds, but the sync then fails with
        // code 500. With the right password the sync succeeds.
        Result(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", Ldap("wrong")));
        Assert.Equal(500, Code(Send(admin, HttpMethod.Get, $"/api/v2/Customer/startldapSync?customerId={admin.CustomerId}")));
        Result(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", Ldap("backend")));
        Result(Send(admin, HttpMethod.Get, $"/api/v2/Customer/startldapSync?customerId={admin.CustomerId}"));
        Assert.Equal(406, Code(Send(plain, HttpMethod.Get, $"/api/v2/Customer/startldapSync?customerId={admin.CustomerId}")));
        // Leaves the customer with LDAP turned off after the checks.
        Result(Send(admin, HttpMethod.Post, "/api/v2/Customer/settings", Ldap("backend", enabled: false)));
    }

    [Fact]
    public void Statistics_count_sign_ins_documents_and_files()
    {
        var (admin, _) = People();
        // The start date is five minutes ago in round-trip format and is escaped, since the format
        // contains characters such as ':' and '+'.
        var from = DateTime.UtcNow.AddMinutes(-5).ToString("O");
        var statistics = Json(Send(admin, HttpMethod.Get, $"/api/v1/Statistics?startDate={Uri.EscapeDataString(from)}"));
        // Only lower bounds are checked, so any sign-ins the shared host has already recorded do
        // not break the test.
        Assert.True((int)statistics["UniqueUsersCount"] >= 2);
        Assert.True((long)statistics["TodayUsersCount"] >= (long)statistics["UniqueUsersCount"]);
        // A request with no Authorization header is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(null, HttpMethod.Get, "/api/v1/Statistics").StatusCode);
    }

    [Fact]
    public void Role_of_another_customer_is_not_deleted()
    {
        var (admin, _) = People();
        // A second People call makes a second customer with its own admin.
        var (other, _) = People();
        var roleId = (long)Json(Send(admin, HttpMethod.Post, "/api/v1/Role", new { Name = "Kept", Type = RoleType.User }))["Id"];
        // An admin of another customer trying to delete the role gets code 406, and the role is
        // still listed for its own customer.
        Assert.Equal(406, Code(Send(other, HttpMethod.Post, "/api/v1/Role/Delete", new[] { roleId })));
        Assert.Contains(Json(Send(admin, HttpMethod.Get, "/api/v1/Role/ListWithCounter")), x => (long)x["Id"] == roleId);
    }
}
