/*
 * Authenticates users against an LDAP directory through the Novell LDAP client and reads users,
 * their unique ids, subordinates and groups, turning directory entries into registration requests
 * and roles. Directory operations open a fresh connection per call, usually bound with the service
 * account from the settings, and run a subtree search. User and group reads offer returned
 * attributes to MapAttributes, which fills a dictionary built by one of the GetAttributes
 * overloads; MapRequest or MapGroupRequest then copies the filled models onto the result. Bulk
 * reads page through results and hand them to a caller's action in batches. Roles are shared
 * between calls through a cache keyed by membership value and customer id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using System.Security.Authentication;
using Novell.Directory.Ldap.Controls;
using System.Text;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using Novell.Directory.Ldap;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Common.Validation;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text.RegularExpressions;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.Impl.UserActions;

namespace TORTELIO.Storage.Server.Services.Impl.LDap
{
    /// <summary>
    /// Keeps no per-call state in fields. The only state shared between calls is the role cache and
    /// the lock object that serialises loading into it. Several methods still write defaults into
    /// the LdapSettingsModel they are given, so callers that reuse one settings object see those
    /// changes.
    /// </summary>
    public sealed class NovellLdapProviderAuthService : ILdapProviderAuthService
    {
        readonly IRegistrationService _registrationService;
        readonly IUserRepository _userRepository;
        readonly ILogger _logger;
        private readonly IMessageSettingsService _messageSettingsService;
        readonly IUserActionService _userActionService;
        /// <summary>
        /// Lock used only by GetRole. It is a single object for every key and customer, so
        /// cache-miss loads for different groups also wait for each other.
        /// </summary>
        private object _sync = new object();
        /// <summary>
        /// Example: id "cn=admins,dc=corp" and customer 7 give the key "cn=admins,dc=corp_7". The
        /// id is used as given, with no case change, so ids that differ only in case make different
        /// keys.
        /// </summary>
        readonly Func<string, int, string> RoleKey = (id, customerId) => $"{id}_{customerId}";
        /// <summary>
        /// Filled one key at a time by GetRole and in bulk by SetRolesCache. A lookup only hits
        /// when both paths build their keys through RoleKey from the same kind of value.
        /// </summary>
        private ICache<string, AdminAddRoleToUser> _rolesCache;

        /// <summary>
        /// Read through the settings service on every access rather than once. Only the exact text
        /// "true" turns referral following on, so "True" or "1" turn it off. "true" is passed as
        /// the default.
        /// </summary>
        private bool IsReferralFollowing => _messageSettingsService.GetDefault("LDAP.ReferralFollowing", "true") == "true";

        /// <summary>
        /// Captures the text between braces, so "{mail}" gives the group word "mail". Only letters,
        /// digits and underscore are accepted inside the braces.
        /// </summary>
        readonly Regex _regex = new Regex(@"\{(?<word>[\w\d]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Generalized-time layout for the change-date filters. Example: 1 March 2021 14:05:09
        /// formats as "20210301140509.0Z". The quoted Z is written literally, whatever the DateTime
        /// kind.
        /// </summary>
        static string AdTimeFormat = "yyyyMMddHHmmss.0'Z'";
        /// <summary>
        /// Attribute compared with the change date when the mapping does not name its own
        /// ChangeDate attribute.
        /// </summary>
        static string ModifyTimestampField = "modifyTimeStamp";

        /// <summary>
        /// The Field constants are the keys and Name values of the mapping dictionaries. MapRequest
        /// and MapUserRoles look models up by these exact strings, so each value here must stay
        /// equal to the one used when GetAttributes builds the entry.
        /// </summary>
        static string FieldUId = "UId";
        static string FieldAdUId = "AdUId";
        static string FieldIpaUId = "IpaUId";

        static string FieldipaUniqueID = "ipaUniqueID";
        static string FielduidNumber = "uidNumber";
        static string FieldFirstName = "FirstName";
        static string FieldSecondName = "SecondName";
        static string FieldMiddleName = "MiddleName";
        static string FieldPhone = "Phone";
        static string FieldPhoneNumber = "PhoneNumber";
        static string FieldLogin = "Login";
        static string FieldPrincipalName = "PrincipalName";
        static string FieldEmail = "Email";
        static string FieldBlocked = "IsBlocked";
        static string FieldCity = "City";
        static string FieldOrg = "Organization";
        static string FieldPosition = "IsPosition";
        static string FieldaManager = "Manager";
        static string FieldMemeber = "Member";
        static string FieldImage = "Image";
        static string FieldThumbnailPhoto = "AdImage";
        static string FieldJpegPhoto = "IpaImage";
        static string FieldDirectReports = "DirectReports";
        static string FieldDepartment = "department";
        static string FieldNotes = "notes";
        static string FieldTeamNumber = "teamnumber";
        static string FieldLinkEmail = "linkemail";

        /// <summary>
        /// Names given to group-membership models. In the group mapping they mark where a group's
        /// own membership value is read. In the user mapping they label the user's membership
        /// attributes, which MapUserRoles finds through the GroupMember keys below.
        /// </summary>
        private static string FieldInUserMemberField = "InUserMemberField";
        private static string FieldInUserMemberAdField = "InUserMemberAdField";
        private static string FieldInUserMemberIpaField = "InUserMemberIpaField";
        private static string FieldGroupMemberField = "GroupMemberField";
        private static string FieldGroupMemberAdField = "GroupMemberAdField";
        private static string FieldGroupMemberIpaField = "GroupMemberIpaField";

        /// <summary>
        /// Captures the digits inside square brackets, so "cn[2]" yields 2. MatchAttributes uses
        /// only the first match in a FromName.
        /// </summary>
        private static Regex _regexArray = new Regex(@"\[(?<word>\d+)\]");
        /// <summary>
        /// Identifier attributes requested when no UId mapping is configured. A new array is made
        /// on every read, so callers may change the list they get.
        /// </summary>
        private string[] SidFields => new[] { "objectsid", "ipantsecurityidentifier", "ipauniqueid", "uidNumber" };

        public NovellLdapProviderAuthService(IRegistrationService registrationService, IUserRepository userRepository, ILoggerFactory loggerFactory,
            ICache<string, AdminAddRoleToUser> rolesCache, IMessageSettingsService messageSettingsService, IUserActionService userActionService)
        {
            _registrationService = registrationService;
            _userRepository = userRepository;
            _logger = loggerFactory.CreateLogger(typeof(NovellLdapProviderAuthService));
            _rolesCache = rolesCache;
            _messageSettingsService = messageSettingsService;
            _userActionService = userActionService;
        }

        /// <summary>
        /// Double-checked cache read: the second lookup inside the lock stops two threads from both
        /// querying the directory for the same key. A null result is stored too, but it reads back
        /// as a miss, so groups that are not found are queried again each time.
        /// </summary>
        private AdminAddRoleToUser GetRole(LdapSettingsModel settings, string uid, int customerId)
        {
            // Example: a membership value "cn=admins,dc=corp" for customer 3 is looked up as
            // "cn=admins,dc=corp_3". This is the same key SetRolesCache writes for a group whose
            // user-member value is that DN.
            var key = RoleKey(uid, customerId);
            _logger.LogInformation("Try get role from cache " + key);
            // First read without the lock, so callers whose role is already cached never wait on
            // _sync.
            var resultFromCache = _rolesCache[key];
            if (resultFromCache == null)
            {
                lock (_sync)
                {
                    resultFromCache = _rolesCache[key];
                    if (resultFromCache == null)
                    {
                        _logger.LogInformation("Not found role in cache " + key + ". Try load. ");
                        // The directory query runs while the lock is held, so a slow server delays
                        // every other cache miss on this instance for that time.
                        resultFromCache = GetRoleInternal(settings, uid);
                        _rolesCache[key] = resultFromCache;
                    }
                }
            }
            return resultFromCache;
        }

        /// <summary>
        /// Looks up one group. If the user-member field is empty, "distinguishedName" or "dn", uid
        /// is itself the group DN and the search uses it as base with an empty filter. Otherwise
        /// the group's member field is matched against uid under GroupDn. Only the first entry is
        /// used.
        /// </summary>
        private AdminAddRoleToUser GetRoleInternal(LdapSettingsModel settings, string uid)
        {
            // The search base below is uid or GroupDn; settings.DN only has to be present.
            if (string.IsNullOrWhiteSpace(settings.DN))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }

            var filter = string.Empty;
            var dn = string.Empty;
            // The field name is lower-cased on both sides, so "distinguishedName",
            // "DistinguishedName" and "DN" all select the branch that treats uid as the group's
            // own DN.
            if (string.IsNullOrWhiteSpace(settings.GroupMapping.UserMemberField) ||
                settings.GroupMapping.UserMemberField.ToLowerInvariant() == "distinguishedName".ToLowerInvariant() ||
                settings.GroupMapping.UserMemberField.ToLowerInvariant() == "dn".ToLowerInvariant())
            {
                filter = string.Empty;
                // Here no filter is built and uid itself becomes the search base.
                dn = uid;
            }
            else
            {
                // Example: UserMemberField "cn" and uid "sales(east)" give the filter
                // "(cn=sales\28east\29)", searched under GroupDn.
                filter = $"({settings.GroupMapping.UserMemberField}={EscapeFilterValue(uid)})";
                dn = settings.GroupDn;
            }

            using (var ldapConnection = GetLdapConnection(settings))
            {
                var searchConstraints = new LdapSearchConstraints();
                searchConstraints.ReferralFollowing = IsReferralFollowing;
                var attr = GetAttributes(settings.GroupMapping);
                // The member list is excluded from the requested attributes so large groups are
                // not transferred just to read the role's name and id.
                var attrs = attr?.Select(x => x.Value.FromName).Except(new[] { settings.GroupMapping.Member?.ToLowerInvariant() })
                   .Distinct().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

                // Subtree search from dn. With the DN branch this can also return entries below
                // the group, but only the first result is read.
                var loginResults = ldapConnection.Search(dn, LdapConnection.ScopeSub,
                        filter,
                        attrs,
                        false,
                        searchConstraints);

                // With no entry the using block ends and the method returns null.
                if (loginResults.HasMore())
                {
                    var entry = loginResults.Next();

                    // A fresh dictionary is used for mapping because MapAttributes marks models
                    // Found and MatchAttributes can rewrite their FromName. The dictionary above
                    // only supplied attribute names.
                    var dict = GetAttributes(settings.GroupMapping);
                    var enumerator = entry.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1024);
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;
                        sbLogAttr.AppendLine($"{attribute.Name}={attribute.StringValue}");
                        MapAttributes(attribute, dict);
                    }
                    _logger.LogInformation($"Group Attributes:{sbLogAttr}");
                    var result = new AdminAddRoleToUser();
                    // Name and Description are set even from models that matched nothing, which
                    // gives null. UserMemberField is only set from a non-blank value.
                    MapGroupRequest(result, dict);
                    _logger.LogInformation("Get role with data: name:" + result.Name + ", ExternalId:" + result.Uid + ";GroupFilter:" + settings.GroupFilter);

                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Binds as the user to check the password. For a known user nothing else is done, so null
        /// means success. For a new user the directory entry is read and mapped, then matched to an
        /// existing account by ExternalId or registered.
        /// </summary>
        public ChatUserShort? Login(string login, string password, LdapSettingsModel settings, Customer customer, User? user)
        {
            // Only null is rejected. Empty strings pass these checks and reach the filter and the
            // bind.
            ArgumentValidation.ThrowIfNull(login, "Login");
            ArgumentValidation.ThrowIfNull(password, "Password");
            var sourceInfo = $"Connected Server:{settings.Server};Port:{settings.Port};DN:{settings.DN};UseSsl:{settings.UseSsl}";
            var accountDn = GetDnLogin(login, settings, user);
            if (string.IsNullOrWhiteSpace(settings.AccountFilter))
            {
                // This writes back into settings, so a later call sees the filled-in
                // AccountFilter.
                settings.AccountFilter = string.IsNullOrWhiteSpace(settings.Mapping?.Login) ? "uid" : settings.Mapping.Login;
            }

            // Example: AccountFilter "samaccountname" and login "j*" give "(samaccountname=j\2a)",
            // so a typed wildcard matches only a literal asterisk.
            var filter = $"({settings.AccountFilter}={EscapeFilterValue(login)})";
            // Only the password length is logged, never its text.
            _logger.LogInformation($"Start LDap login customerId:{customer.Id};FromLogin:{login};filter:{filter};passwordLen:{password.Length};dnLogin:{accountDn}");

            AddAdminUserRequest? request = null;
            var logUser = user != null ? $"User:{user.Id}" : $"New User";
            // GetConnection connects without the service-account bind. The user's own bind below
            // is therefore the only authentication on this connection, and the profile search runs
            // with the user's rights.
            using (var ldapConnection = GetConnection(settings))
            {
                _logger.LogInformation("Login:" + accountDn + ";" + logUser + ";" + sourceInfo);
                try
                {
                    // A wrong password surfaces as an LdapException with InvalidCredentials. Every
                    // other result code propagates to the caller unchanged.
                    ldapConnection.Bind(accountDn, password);
                }
                catch (LdapException ex) when (ex.ResultCode == LdapException.InvalidCredentials)
                {
                    // A failed attempt is recorded as a user action only when the account already
                    // exists locally. Unknown logins leave no record before the exception.
                    if (user != null)
                    {
                        _userActionService.Save(new List<UserActionData>
                        {
                            new UserActionData()
                             {
                                 Date = DateTime.UtcNow,
                                 Description = "Ошибка авторизации Ldap",
                                 EntityType =  EntityTypes.Ldap,
                                 Type = UserActionType.Ldap,
                                 UserId = user.Id,
                                 Obj = new UserActionJsonBase{ Context = user.ApiContext },
                             }
                        });
                    }
                    // Unlike the not-found case further down, this exception carries no message.
                    throw new AuthenticationException();
                }

                // The connection's default constraints are taken now and written back after
                // referral following is set, so the search below uses them.
                var constraints = ldapConnection.SearchConstraints;
                if (!ldapConnection.Bound)
                {
                    throw new ApiException(ApiStatusCode.LdapUserHasNotBeenAuthenticated, $"LDAP {login} has not been Authenticated");
                }

                // Always "Success" at this point, because the check above throws when the
                // connection is not bound.
                var bound = ldapConnection.Bound ? "Success" : "Fail";
                _logger.LogInformation("Bound:" + bound + ";Login:" + accountDn + ";" + logUser + ";" + sourceInfo);
                // An existing user only needs the bind to succeed, so the profile is not reread
                // here.
                if (user != null)
                {
                    return null;
                }

                // The search below passes null constraints, so referral following comes from these
                // connection-level defaults.
                constraints.ReferralFollowing = IsReferralFollowing;
                ldapConnection.Constraints = constraints;

                _logger.LogInformation($"Start: Try found ldap user:" + accountDn);

                // Requested attributes are the ADFields names plus the identifier fields.
                // GetUIdsFields reads settings.Mapping.UId, so it is skipped when Mapping is null.
                // Mapped attributes outside this list, such as manager, department or the
                // description default for notes, are not returned, so those values stay empty on
                // this path.
                var searchResults = ldapConnection.Search(settings.DN, LdapConnection.ScopeSub, filter, ADFields(settings.Mapping).Concat(settings.Mapping != null ? GetUIdsFields(settings) : new List<string>()).ToArray(), false, (LdapSearchConstraints)null);

                _logger.LogInformation($"End: Try found ldap user:" + accountDn);
                // If several entries match, each one replaces request, and the last entry wins.
                while (searchResults.HasMore())
                {
                    // Each entry gets a new mapping and a new request, so values from an earlier
                    // matching entry never leak into the last one.
                    var dict = GetAttributes(settings.Mapping);
                    request = new AddAdminUserRequest { UserType = UserType.Ldap, UserStatus = UserStatus.Active };

                    var enumerator = searchResults.Next().GetAttributeSet().GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;

                        _logger.LogInformation("user attributes:" + accountDn + ";Name=" + attribute.Name + ";Value=" + attribute.StringValue);

                        MapAttributes(attribute, dict);
                    }

                    MapRequest(request, dict);
                }
            }

            // request stays null only when the search returned no entry. An entry with no mapped
            // attributes still yields a request with empty fields.
            if (request == null)
            {
                throw new AuthenticationException("User not found");
            }
            // An existing account with the same ExternalId is reused instead of registering a
            // duplicate.
            user = _userRepository.GetExternalId(request.ExternalId);
            // No local account carries this ExternalId, so the directory data is registered as a
            // new user and the registration result is returned.
            if (user == null)
            {
                _logger.LogInformation("Try add new ldap user:" + accountDn);
                return _registrationService.AddUserByAdmin(request);
            }
            // An account found by ExternalId is returned in short form with an empty not-approved
            // list.
            return user.MapShort(new List<NotApproved>(0), null);
        }
        /// <summary>
        /// For a known user whose contact has a stored login, that value is bound instead of the
        /// typed login. The filter still uses the typed one.
        /// </summary>
        private static string GetDnLogin(string login, LdapSettingsModel settings, User? user)
        {
            var accountDn = login;
            if (!string.IsNullOrWhiteSpace(user?.Contact?.Login))
            {
                accountDn = user?.Contact?.Login;
            }
            return accountDn;
        }

        /// <summary>
        /// Validates the mapping by reading one user (page size 1, limit 1) and requiring a login
        /// and an external id. Errors are thrown as exceptions; when the check passes, false is
        /// returned.
        /// </summary>
        public bool CheckMapping(LdapSettingsModel settings)
        {
            if (string.IsNullOrWhiteSpace(settings.DN))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }
            var requests = new List<AddAdminUserRequest>();
            // The default filter is written back into settings, so the caller's object keeps it
            // after the check.
            if (string.IsNullOrWhiteSpace(settings.UserFilter))
            {
                settings.UserFilter = "(&(uid=*)(objectclass=*))";
            }

            using (var ldapConnection = GetLdapConnection(settings))
            {
                // batchSize and page size are both 1, and the paged request is limited to one
                // entry. The callback below therefore runs as soon as one request is collected.
                // cntTotal only counts entries read.
                var cntTotal = 0;
                var curPage = 0;
                var pageSize = 1;
                var userChecked = false;
                _logger.LogInformation($"Try get count {pageSize} by {curPage}");
                // add: true keeps entries that have no ExternalId, so the callback can report the
                // missing field instead of the entry being dropped. If more than one entry comes
                // back, the callback runs for each of them.
                SearchLdapSearchResults(settings, list =>
                {
                    userChecked = true;
                    var item = list.FirstOrDefault();
                    if (item == null)
                    {
                        throw new ApiException(ApiStatusCode.UsersNotFoundForThisLdapConfiguration, "Users not found for this ldap configuration " + settings.Server);
                    }
                    var sb = new List<string>();
                    if (string.IsNullOrEmpty(item.Login))
                    {
                        sb.Add("Field login is not found " + settings.Mapping.Login);
                    }

                    if (string.IsNullOrEmpty(item.ExternalId))
                    {
                        sb.Add("Field PrincipalName is not found " + settings.Mapping.PrincipalName);
                    }

                    // All missing fields are collected first and reported together in one
                    // exception, joined with semicolons.
                    if (sb.FastAny())
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.SettingsErrors.NotFoundLdapField, "Ldap fields not found for this ldap configuration " + settings.Server + "; " + string.Join(";", sb));
                    }
                },
                pageSize, curPage, pageSize, ldapConnection, cntTotal: null, allQueryLimit: 1, cntRead: ref cntTotal, requests: ref requests, @add: true);
                // userChecked stays false when the search produced no request, for example when
                // the filter matched nothing, so an empty result is also reported as an error.
                if (!userChecked)
                {
                    throw new ApiException(ApiStatusCode.UsersNotFoundForThisLdapConfiguration, "Users not found for this ldap configuration " + settings.Server);
                }
            }

            return false;
        }

        public AddLdapUser GetUser(LdapSettingsModel settings, int customerId, string uId)
        {
            if (string.IsNullOrWhiteSpace(settings.DN))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }

            // Example: a uId of "a*b" becomes "a\2ab", so the filter below can only match that
            // literal value.
            var escapedUId = EscapeFilterValue(uId);
            // With no UId mapping, any of the four identifier attributes may match. The value is
            // escaped so it cannot change the filter's structure. This overwrites
            // settings.UserFilter for the caller.
            settings.UserFilter = string.IsNullOrWhiteSpace(settings.Mapping.UId) ?
                $"(|(objectSid={escapedUId})(ipaNTSecurityIdentifier={escapedUId})(ipaUniqueID={escapedUId})(uidNumber={escapedUId}))" : $"({settings.Mapping.UId.ToLowerInvariant()}={escapedUId})";
            // Only status, type and customer are preset. Everything else comes from the entry or
            // keeps its default when nothing matches.
            var request = new AddAdminUserRequest { UserStatus = UserStatus.Active, UserType = UserType.Ldap, CustomerId = customerId };
            var result = new AddLdapUser { Roles = new List<AdminAddRoleToUser>(), User = request };
            _logger.LogInformation("Try get user by uId: " + uId + " Filter: " + settings.UserFilter);
            // Uses the service-account bind, unlike Login, which binds as the user.
            using (var ldapConnection = GetLdapConnection(settings))
            {
                var searchOptions = new LdapSearchConstraints();
                searchOptions.ReferralFollowing = IsReferralFollowing;

                // Null attributes ask the server for all user attributes of the entry, so every
                // model in dict can be filled.
                var results = GetLdapSearchResults(settings, ldapConnection, searchOptions, null);
                // Only the first matching entry is read; further matches are ignored.
                if (results.HasMore())
                {
                    var entry = results.Next();
                    result.Dn = entry.Dn;

                    var dict = GetAttributes(settings.Mapping);
                    var enumerator = entry.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1020);
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;
                        // Values longer than 120 characters, such as encoded photos, are cut to
                        // their first 120 characters in the log only. Mapping still sees the full
                        // attribute.
                        sbLogAttr.AppendLine("User attribute:" + attribute.Name + "=" + ((!string.IsNullOrWhiteSpace(attribute.StringValue) && attribute.StringValue.Length > 120) ? attribute.StringValue.Substring(0, 120) : attribute.StringValue));
                        MapAttributes(attribute, dict);
                    }
                    // Each mapping model is logged through its ToString after all attributes have
                    // been offered.
                    sbLogAttr.AppendLine("Mapped attribute:" + string.Join(Environment.NewLine, dict.Select(x => $"{x.Value}")));
                    _logger.LogInformation(sbLogAttr.ToString());

                    // Order matters here. MapRequest sets LoginLdap from the principal name, and
                    // the assignment after MapImage then replaces it with the entry's DN.
                    MapRequest(request, dict);
                    // May open further connections through GetRole, one for each group that is not
                    // yet cached.
                    MapUserRoles(settings, result, dict, customerId);
                    MapImage(result, dict);

                    request.LoginLdap = entry.Dn;

                    // Missing first name or surname fall back to the login so the request always
                    // has names.
                    if (string.IsNullOrWhiteSpace(request.FirstName))
                    {
                        request.FirstName = request.Login;
                    }
                    if (string.IsNullOrWhiteSpace(request.Surname))
                    {
                        request.Surname = request.Login;
                    }

                    // TryGetValue succeeds whenever the user mapping was built, so SubordinatesDn
                    // is assigned even when the entry had no directReports. The list then holds no
                    // DNs or is null.
                    if (dict.TryGetValue(FieldDirectReports, out var directReports))
                    {
                        result.SubordinatesDn = directReports.Values;
                    }
                    _logger.LogInformation("Get contact Identificator " + uId + " with data: contact.Email:" + request.Email + ", ExternalId:" + request.ExternalId + ";Server:" + settings.Server);
                }
            }

            // result is never null here. This only logs when no entry matched or no identifier was
            // mapped, and the partly filled result is still returned.
            if (string.IsNullOrWhiteSpace(result?.User?.ExternalId))
            {
                _logger.LogInformation("Ldap don't return user by Uid: " + uId + " Filter: " + settings.UserFilter);
            }

            return result;
        }

        /// <summary>
        /// Each group reference on the user is resolved to a role through the cache. When several
        /// member attributes are present, the later ones (AD, then IPA) replace the earlier ones.
        /// </summary>
        private void MapUserRoles(LdapSettingsModel settings, AddLdapUser result, Dictionary<string, LdapAttributeModel> dict, int customerId)
        {
            // With groups disabled the result keeps its empty role list.
            if (settings.GroupEnabled)
            {
                List<string>? uidMembers = null;
                // The FieldGroupMemberField entry exists only when a GroupMember attribute is
                // configured. Otherwise the memberOf and member entries exist instead, so only the
                // AD and IPA checks below can compete.
                if (dict.TryGetValue(FieldGroupMemberField, out var inUserDnField) && inUserDnField.Values.FastAny())
                {
                    uidMembers = dict[FieldGroupMemberField].Values;
                }

                if (dict.TryGetValue(FieldGroupMemberAdField, out var inUserDnAdField) && inUserDnAdField.Values.FastAny())
                {
                    uidMembers = dict[FieldGroupMemberAdField].Values;
                }

                if (dict.TryGetValue(FieldGroupMemberIpaField, out var inUserDnIpaField) && inUserDnIpaField.Values.FastAny())
                {
                    uidMembers = dict[FieldGroupMemberIpaField].Values;
                }

                if (uidMembers.FastAny())
                {
                    foreach (var dn in uidMembers)
                    {
                        // Each membership value is passed as the uid for GetRole. It becomes the
                        // cache key and, in GetRoleInternal, either the search base DN or the
                        // value matched against the group's member field.
                        var role = GetRole(settings, dn, customerId);
                        // A group that cannot be found yields null and adds no role; the user
                        // still gets the other roles.
                        if (role != null)
                        {
                            result.Roles.Add(role);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An explicitly mapped image wins and returns at once. Otherwise jpegPhoto is taken and
        /// then overwritten by thumbnailPhoto when both exist.
        /// </summary>
        private void MapImage(AddLdapUser result, Dictionary<string, LdapAttributeModel> dict)
        {
            // Presence is judged on the text form of the attribute. GetImageBytes then chooses
            // between base64 text and raw bytes.
            if (dict.TryGetValue(FieldImage, out var image) && !string.IsNullOrWhiteSpace(image.Value))
            {
                result.Image = GetImageBytes(image);
                return;
            }
            if (dict.TryGetValue(FieldJpegPhoto, out var jpegPhoto) && !string.IsNullOrWhiteSpace(jpegPhoto.Value))
            {
                result.Image = GetImageBytes(jpegPhoto);
            }
            if (dict.TryGetValue(FieldThumbnailPhoto, out var thumbnail) && !string.IsNullOrWhiteSpace(thumbnail.Value))
            {
                result.Image = GetImageBytes(thumbnail);
            }
        }

        /// <summary>
        /// The attribute may hold base64 text or raw bytes. A buffer of the text's length is large
        /// enough for decoded base64. When decoding fails, the raw bytes are returned as they are.
        /// </summary>
        private static byte[] GetImageBytes(LdapAttributeModel attr)
        {
            var resultArray = new Span<byte>(new byte[attr.Value.Length]);
            // Example: a Value of "AQID" is valid base64 and takes the decoding branch. Text that
            // is not base64, such as binary photo data read as a string, makes TryFromBase64String
            // return false.
            if (Convert.TryFromBase64String(attr.Value, resultArray, out _))
            {
                return resultArray.ToArray();
            }
            return attr.BytesValue;
        }

        /// <summary>
        /// Pages through users with virtual-list totals. Loops stop when no total comes back or all
        /// counted entries have been read. The remainder smaller than batchSize is flushed at the
        /// end.
        /// </summary>
        public void GetAllUsers(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize)
        {
            if (string.IsNullOrWhiteSpace(settings.DN))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }

            // Shared with every page through ref. ParseSearchResult replaces it with a new list
            // after each full batch, so this variable always holds the unsent remainder.
            var requests = new List<AddAdminUserRequest>();
            if (string.IsNullOrWhiteSpace(settings.UserFilter))
            {
                // The default filter is stored back into the caller's settings.
                settings.UserFilter = "(&(uid=*)(objectclass=*))";
            }

            using (var ldapConnection = GetLdapConnection(settings))
            {
                // cntTotal counts entries read on all pages, including skipped ones. cntTotalItems
                // starts null, so the first page reads without a count limit.
                var cntTotal = 0;
                int? cntTotalItems = null;
                var currPage = 0;
                const int queryLimit = 100;
                do
                {
                    _logger.LogInformation($"Get all users pageSize {queryLimit} currentPage {currPage}; UserFilter:{settings.UserFilter}");

                    // With allQueryLimit null the request carries one simple paged control of
                    // 100000 entries; currPage only appears in the logs. The loop runs again only
                    // if the response holds a virtual-list total larger than the count read.
                    var results = SearchLdapSearchResults(settings, action, batchSize, currPage, queryLimit, ldapConnection, cntTotalItems, allQueryLimit: null, cntRead: ref cntTotal, requests: ref requests);

                    currPage++;
                    // A results object that is not an LdapSearchResults casts to null.
                    // GetTotalCount then returns null, which ends the loop.
                    cntTotalItems = GetTotalCount(results as LdapSearchResults);

                    _logger.LogInformation($"Found users {requests.Count} pageSize {queryLimit} currentPage {currPage}; UserFilter:{settings.UserFilter};cntTotal:{cntTotalItems}");

                    if (cntTotalItems == null)
                    {
                        break;
                    }
                } while (cntTotal < cntTotalItems);

                if (requests.FastAny())
                {
                    action(requests);
                }
            }
        }

        public void GetAllUIds(LdapSettingsModel settings, Action<List<string>> action, int batchSize, DateTime? changeDate)
        {
            if (string.IsNullOrWhiteSpace(settings.DN))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }

            // Holds ids waiting for the next full batch on the virtual-list path. ProcessGetUIds
            // may replace it through ref.
            var requests = new List<string>();
            if (string.IsNullOrWhiteSpace(settings.UserFilter))
            {
                settings.UserFilter = "(&(uid=*)(objectclass=*))";
            }

            // For incremental sync, a modification-time clause is added unless the filter uses
            // memberof.
            var filter = GetUserDateFilter(settings.UserFilter, changeDate, settings.Mapping);

            using (var ldapConnection = GetLdapConnection(settings))
            {

                // When referrals are followed, simple paging is used, and the ids are then handed
                // out in slices of batchSize. Example: 250 ids with batch 100 give 100, 100 and
                // 50.
                if (IsReferralFollowing)
                {
                    // Every id is gathered into memory before the first action call, unlike the
                    // virtual-list path below, which sends batches while reading.
                    var pageSize = 100;

                    try
                    {
                        _logger.LogInformation($"Get all users pageSize {pageSize}  Filter:{filter}");

                        var searchConstraints = new LdapSearchConstraints();
                        searchConstraints.ReferralFollowing = true;


                        var users = GetAllUserIdsBySimplePaging(ldapConnection, settings, filter, searchConstraints, pageSize);

                        _logger.LogInformation($"Returned all users pageSize {pageSize}  Filter:{filter}; Count:{users.Count};pageSize:{pageSize}");

                        var cnt = 0;
                        // A batchSize of 0 makes the first chunk empty, so action is never called
                        // on this path.
                        var dataChunk = users.Take(batchSize).ToList();
                        while (dataChunk.FastAny())
                        {
                            action(dataChunk);
                            cnt += batchSize;
                            dataChunk = users.Skip(cnt).Take(batchSize).ToList();
                        }
                    }
                    catch (LdapException ex)
                    {
                        // Only LdapException is logged here, and it is rethrown unchanged. Chunks
                        // already handed to action stay delivered.
                        _logger.LogError(ex, "Error DN:" + settings.DN + ";Server:" + settings.Server + ";" + ex.Message);
                        throw;
                    }
                    // Returns without the remainder flush below, because every id was already sent
                    // in the chunk loop.
                    return;
                }

                var cntTotal = 0;
                int? cntTotalItems = null;
                var currPage = 0;
                const int queryLimit = 100;
                do
                {
                    _logger.LogInformation($"Get all users pageSize {queryLimit} currentPage {currPage} Filter:{filter}");

                    var searchConstraints = new LdapSearchConstraints();

                    // The sort key is the mapped surname attribute or "sn", and it is sent with
                    // the virtual-list request for the current page. Example: page 0 with limit
                    // 100 gives beforeCount 1, afterCount 0, offset 99 and contentCount 0.
                    searchConstraints.SetControls(new LdapSortControl(new LdapSortKey(settings.Mapping?.SecondName ?? "sn"), true),
                        GetListControl(currPage, queryLimit));

                    ILdapSearchResults? result = null;
                    try
                    {
                        result = ProcessGetUIds(settings, filter, action, batchSize, ldapConnection, ref cntTotal, cntTotalItems, searchConstraints, ref requests);
                    }
                    catch (LdapException ex)
                    {
                        // The read counter is reset so the fallback request counts its entries
                        // from zero.
                        cntTotal = 0;
                        _logger.LogError(ex, "Error DN:" + settings.DN + ";Server:" + settings.Server + ";" + ex.Message);
                        // Servers without the sort or virtual-list controls reject them as
                        // critical. The fallback makes a single paged request of up to 100000
                        // entries.
                        if (ex.Message.Contains("Unavailable Critical Extension"))
                        {
                            // The fallback constraints carry neither the sort control nor the
                            // referral setting, only a simple paged control of 100000 entries.
                            searchConstraints = new LdapSearchConstraints();

                            searchConstraints.SetControls(GetListControl(100000));
                            result = ProcessGetUIds(settings, filter, action, batchSize, ldapConnection, ref cntTotal, cntTotalItems, searchConstraints, ref requests);
                        }
                        else
                        {
                            // Any other LDAP error ends the whole read and reaches the caller.
                            throw;
                        }
                    }
                    currPage++;
                    // A simple paged response carries no virtual-list count. After the fallback
                    // the total therefore stays null, and the loop ends on the check below.
                    if (result != null)
                    {
                        cntTotalItems = GetTotalCount(result as LdapSearchResults);
                    }

                    if (cntTotalItems == null)
                    {
                        break;
                    }
                } while (cntTotal < cntTotalItems);

                // Sends the ids still waiting after the last page. These are fewer than batchSize,
                // or all of them when batchSize is 0.
                if (requests.FastAny())
                {
                    action(requests);
                }
            }
        }

        /// <summary>
        /// Picks, for each entry, the last identifier attribute it returned. Entries without one,
        /// or entries that throw, are dropped from the result.
        /// </summary>
        private List<string> GetAllUserIdsBySimplePaging(LdapConnection connection, LdapSettingsModel settings, string filter, LdapSearchConstraints constraints, int pageSize)
        {
            // Requests only the identifier attributes with the caller's constraints, so each entry
            // carries between one and four id values.
            var options = new SearchOptions(settings.DN, LdapConnection.ScopeSub, filter,
                    GetUIdsFields(settings).ToArray(), false, constraints);

            // SearchUsingSimplePaging runs the lambda once per returned entry and collects the
            // lambda's results. Paging with pageSize entries per request is done inside the
            // library call.
            var users = connection.SearchUsingSimplePaging(x =>
            {
                var uid = string.Empty;
                try
                {
                    var enumeratorDelta = x.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1020);
                    while (enumeratorDelta.MoveNext())
                    {
                        var attributeDelta = (LdapAttribute)enumeratorDelta.Current;
                        uid = GetUniqueId(attributeDelta);
                        sbLogAttr.AppendLine("User attribute:" + attributeDelta?.Name + "=" + uid);
                    }

                    // An empty uid is only logged here. The Where after the call removes it.
                    if (string.IsNullOrWhiteSpace(uid))
                    {
                        _logger.LogWarning("Not found enique identificator for AD object");
                    }
                    return uid;
                }
                catch (Exception ex)
                {
                    // Any exception while reading one entry is logged here, and the search goes on
                    // with the next entry.
                    _logger.LogError(ex, "Order  GetAllUserIdsBySiplePaging item error, " + ex.Message);
                }
                return uid;
            }, options, pageSize).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            return users;
        }

        private ILdapSearchResults ProcessGetUIds(LdapSettingsModel settings, string filter, Action<List<string>> action, int batchSize, LdapConnection connection, ref int cntRead, int? cntTotal, LdapSearchConstraints constraints, ref List<string> result)
        {
            // One attribute when UId is mapped, otherwise the four SidFields names.
            var attributes = GetUIdsFields(settings);

            var searchResults = connection.Search(settings.DN, LdapConnection.ScopeSub, filter,
                          attributes.ToArray(), false, constraints);

            // cntRead is shared across pages, so reading stops once the server's reported total is
            // reached.
            while (searchResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
            {
                // Counted before Next, so an entry that fails with a referral error still counts
                // against the server's total.
                cntRead++;
                try
                {
                    var entry = searchResults.Next();

                    var enumerator = entry.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1020);
                    var uid = string.Empty;
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;
                        uid = GetUniqueId(attribute);
                        sbLogAttr.AppendLine("User attribute:" + attribute.Name + "=" + uid);
                    }
                    _logger.LogInformation(sbLogAttr.ToString());
                    // Entries with no identifier are only logged and do not count toward the batch
                    // size.
                    if (!string.IsNullOrWhiteSpace(uid))
                    {
                        result.Add(uid);
                    }
                    else
                    {
                        _logger.LogWarning("Not found enique identificator for AD object");
                    }

                    // Example: batchSize 100 calls action after the 100th id. A batchSize of 0
                    // never matches, so every id waits for the final flush in GetAllUIds.
                    if (result.Count == batchSize)
                    {
                        action(result);
                        // A new list is made because the action may hold on to the one it was
                        // given.
                        result = new List<string>(batchSize);
                    }
                }
                catch (LdapReferralException ex)
                {
                    // Only referral errors are caught per entry. Other LdapExceptions leave this
                    // method and reach the handler in GetAllUIds.
                    _logger.LogError(ex, "LdapReferralException exception, " + ex.Message);
                }
            }

            // Returned so GetAllUIds can read the virtual-list total from its response controls.
            return searchResults;
        }

        private List<string> GetUIdsFields(LdapSettingsModel settings)
        {
            // settings.Mapping must not be null here. A mapped UId is lower-cased; otherwise the
            // four default identifier names are returned.
            if (!string.IsNullOrWhiteSpace(settings.Mapping.UId))
            {
                return new List<string> { settings.Mapping.UId.ToLowerInvariant() };
            }
            return SidFields.ToList();
        }

        /// <summary>
        /// Reads all groups with simple paging, optionally changed since changeDate, and refreshes
        /// the role cache. Unless members are requested, the member attribute is left out and
        /// modifyTimeStamp is added. With isLoadMembers, attrs is null, so all attributes come
        /// back.
        /// </summary>
        public List<AdminAddRoleToUser> GetAllRoles(LdapSettingsModel settings, bool isLoadMembers, int customerId, DateTime? changeDate)
        {
            // With groups disabled no connection is opened and the cache is left untouched.
            if (!settings.GroupEnabled)
            {
                return new List<AdminAddRoleToUser>();
            }
            if (string.IsNullOrWhiteSpace(settings.GroupDn) || string.IsNullOrEmpty(settings.GroupFilter))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }
            _logger.LogInformation("Start sync roles " + settings.Server + ";" + settings.DN);
            using (var ldapConnection = GetLdapConnection(settings))
            {
                var searchOptions = new LdapSearchConstraints();
                searchOptions.ReferralFollowing = IsReferralFollowing;
                var attr = GetAttributes(settings.GroupMapping);
                var attrs = isLoadMembers ? null : attr?.Select(x => x.Value.FromName).Except(new[] { settings.GroupMapping.Member?.ToLowerInvariant() })
                    .Distinct().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                // The null-conditional calls keep attrs null when members are loaded, so
                // modifyTimeStamp is added only to an explicit attribute list.
                var notchecked = attrs?.ToList();
                notchecked?.Add("modifyTimeStamp");
                attrs = notchecked?.ToArray();


                // Unlike GetUserDateFilter, the change-date clause is added to any filter,
                // including ones that use memberof.
                var groupFilter = GetGroupDateFilter(settings.GroupFilter, changeDate, settings.GroupMapping);

                // Pages of 100 entries. The lambda maps each entry into a role, and
                // SearchUsingSimplePaging collects the returned roles.
                var allRoles = ldapConnection.SearchUsingSimplePaging(x =>
                 {
                     var role = new AdminAddRoleToUser();
                     try
                     {
                         // The DN is lower-cased and stored first, so a role whose later mapping
                         // fails with a referral error still has its DN and passes the filter
                         // below.
                         role.Dn = x.Dn.ToLowerInvariant();
                         var dict = GetAttributes(settings.GroupMapping);
                         var enumerator = x.GetAttributeSet().GetEnumerator();
                         var sbLogAttr = new StringBuilder(1024);
                         while (enumerator.MoveNext())
                         {
                             var attribute = (LdapAttribute)enumerator.Current;
                             sbLogAttr.AppendLine($"{attribute.Name}={attribute.StringValue}");
                             MapAttributes(attribute, dict);
                         }
                         _logger.LogInformation($"Group Attributes:{sbLogAttr}");
                         MapGroupRequest(role, dict);
                         _logger.LogInformation("Get role  with data: name:" + role.Name + ", ExternalId:" + role.Uid + ";GroupFilter:" + settings.GroupFilter);
                         // A role without Uid is only logged as a warning. It is still returned
                         // and cached, because only an empty Dn removes it below.
                         if (string.IsNullOrEmpty(role.Uid))
                         {
                             _logger.LogWarning("Do not sync role: " + role.Uid);
                         }
                     }
                     catch (LdapReferralException ex)
                     {
                         _logger.LogError(ex, "LdapReferralException exception, " + ex.Message);
                     }
                     return role;
                 }, new SearchOptions(settings.DN, LdapConnection.ScopeSub, groupFilter, attrs, false, searchOptions)
                 , 100).Where(x => !string.IsNullOrWhiteSpace(x.Dn)).ToList();
                // Every returned role is cached for this customer, so later GetRole calls with a
                // matching membership value can skip the directory.
                SetRolesCache(allRoles, customerId);

                return allRoles;
            }
        }

        public AdminAddRoleToUser? GetRoleMembers(LdapSettingsModel settings, string dn)
        {
            // Only dn is checked. settings.DN is not needed because the search starts at the group
            // itself.
            if (string.IsNullOrWhiteSpace(dn))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }
            AdminAddRoleToUser? result = null;

            using (var ldapConnection = GetLdapConnection(settings))
            {
                var searchOptions = new LdapSearchConstraints();
                searchOptions.ReferralFollowing = IsReferralFollowing;

                // Only the configured member attribute is requested, so the Name, Description and
                // Uid models stay unmatched for this entry.
                var loginResults = ldapConnection.Search(dn, LdapConnection.ScopeSub,
                        null /*filter*/,
                        new[] { settings.GroupMapping.Member },
                        false /*attrs only*/,
                        searchOptions);

                // Each entry replaces result, so when the subtree holds several entries only the
                // last one's members are returned.
                while (loginResults.HasMore())
                {
                    // Members is created here because MapGroupRequest appends to it. Dn is the
                    // requested dn as given, not the entry's own DN.
                    result = new AdminAddRoleToUser { Dn = dn, Members = new List<string>() };
                    try
                    {
                        var entry = loginResults.Next();

                        var dict = GetAttributes(settings.GroupMapping);
                        var enumerator = entry.GetAttributeSet().GetEnumerator();
                        var sbLogAttr = new StringBuilder(1020);
                        while (enumerator.MoveNext())
                        {
                            var attribute = (LdapAttribute)enumerator.Current;
                            sbLogAttr.AppendLine("User attribute:" + attribute.Name + "=" + attribute.StringValue);
                            MapAttributes(attribute, dict);
                        }
                        _logger.LogInformation(sbLogAttr.ToString());
                        MapGroupRequest(result, dict);
                        _logger.LogInformation($"Get members count {result.Members.Count} for group DN {dn}");
                    }
                    catch (LdapReferralException ex)
                    {
                        _logger.LogError(ex, "LdapReferralException exception, " + ex.Message);
                    }
                }
            }
            // null means that no entry was returned under dn.
            return result;
        }

        private void SetRolesCache(List<AdminAddRoleToUser> roles, int customerId)
        {
            foreach (var item in roles)
            {
                // The key must match the one GetRole builds from a user's membership value, which
                // is the user-member field or else the DN, scoped by customer.
                var key = RoleKey(string.IsNullOrWhiteSpace(item.UserMemberField) ? item.Dn : item.UserMemberField, customerId);
                _logger.LogInformation("Set role in cache " + key + " ");
                // Entries are kept for 3600 seconds.
                _rolesCache.SetValue(key, item, 3600);
            }
        }

        /// <summary>
        /// Runs one user search with a simple paged control and feeds the entries to
        /// ParseSearchResult. curPage and pageSize are not part of the request; allQueryLimit alone
        /// sets the page size, and 100000 is used when it is null.
        /// </summary>
        private ILdapSearchResults SearchLdapSearchResults(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize, int curPage, int pageSize, LdapConnection connection, int? cntTotal, int? allQueryLimit, ref int cntRead, ref List<AddAdminUserRequest> requests, bool add = false)
        {
            ILdapSearchResults results;

            try
            {
                var searchOptions = new LdapSearchConstraints();

                searchOptions.ReferralFollowing = IsReferralFollowing;
                searchOptions.SetControls(GetListControl(allQueryLimit ?? 100000));

                // Passing null attributes returns all user attributes of each entry.
                results = GetLdapSearchResults(settings, connection, searchOptions, null);

                ParseSearchResult(settings, action, batchSize, cntTotal, ref cntRead, ref requests, add, results);
            }
            catch (LdapException ex)
            {
                _logger.LogError(ex, "Error DN:" + settings.DN + ";Server:" + settings.Server + ";" + ex.Message);
                // Referral errors for single entries are handled in ParseSearchResult. Any other
                // LdapException is logged with the server and DN and then rethrown.
                throw;
            }
            return results;
        }

        /// <summary>
        /// Entries without an ExternalId are skipped unless add is set. Referral errors skip the
        /// entry but still count toward cntRead.
        /// </summary>
        private void ParseSearchResult(LdapSettingsModel settings, Action<List<AddAdminUserRequest>> action, int batchSize, int? cntTotal, ref int cntRead, ref List<AddAdminUserRequest> requests, bool add, ILdapSearchResults searchResults)
        {
            while (searchResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
            {
                // Counted before Next, so entries skipped because of a referral error or a missing
                // ExternalId still count toward the server total.
                cntRead++;
                try
                {
                    var entry = searchResults.Next();
                    // Unlike Login and GetUser, this does not set UserType or CustomerId.
                    var request = new AddAdminUserRequest { UserStatus = UserStatus.Active };

                    var dict = GetAttributes(settings.Mapping);
                    var enumerator = entry.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1020);
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;

                        sbLogAttr.AppendLine("User attribute:" + attribute.Name + "=" + attribute.StringValue);
                        MapAttributes(attribute, dict);
                    }

                    _logger.LogInformation(sbLogAttr.ToString());
                    MapRequest(request, dict);
                    _logger.LogInformation($"Get contact number {cntRead} with data: contact.Email:{request.Email}, ExternalId:{request.ExternalId};Server:{settings.Server}");
                    if (add || !string.IsNullOrEmpty(request.ExternalId))
                    {
                        requests.Add(request);
                    }
                    else
                    {
                        _logger.LogWarning("Do not sync contact: " + request?.Email);
                    }

                    // Example: batchSize 50 sends 50 requests and starts a new list, which reaches
                    // the caller through ref. A batchSize of 0 never matches, so all requests wait
                    // for the caller's final flush.
                    if (requests.Count == batchSize)
                    {
                        action(requests);
                        requests = new List<AddAdminUserRequest>();
                    }
                }
                catch (LdapReferralException ex)
                {
                    _logger.LogError(ex, "LdapReferralException exception, " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Subtree search under settings.DN with settings.UserFilter. Callers set UserFilter before
        /// calling, as GetUser and the bulk reads do.
        /// </summary>
        private static ILdapSearchResults GetLdapSearchResults(LdapSettingsModel settings, LdapConnection connection, LdapSearchConstraints constraints, string[] attributes)
        {
            return connection.Search(settings.DN,
                        LdapConnection.ScopeSub,
                        settings.UserFilter /*filter*/,
                        attributes /*attrs*/,
                        false /*attrs only*/,
                        constraints);
        }

        /// <summary>
        /// Reads one virtual-list page of groups under GroupDn, appends roles to requests and
        /// counts entries in cntRead. Returns null without searching when the group filter,
        /// GroupDn, group mapping or its member attribute is missing.
        /// </summary>
        private ILdapSearchResults? SearchLdapSearchGroup(LdapSettingsModel settings, int curPage, int pageSize, LdapConnection connection, int? cntTotal, ref int cntRead, List<AdminAddRoleToUser> requests, bool isLoadMembers, DateTime? changeDate, bool add = false)
        {
            if (string.IsNullOrEmpty(settings.GroupFilter) || string.IsNullOrEmpty(settings.GroupDn) || settings.GroupMapping == null ||
                string.IsNullOrEmpty(settings.GroupMapping.Member))
            {
                return null;
            }

            var searchOptions = new LdapSearchConstraints();

            searchOptions.ReferralFollowing = IsReferralFollowing;
            // The virtual-list request is paired with a sort on the group name attribute.
            searchOptions.SetControls(new LdapSortControl(new LdapSortKey(settings.GroupMapping.Name), true), GetListControl(curPage, pageSize));
            var attr = GetAttributes(settings.GroupMapping);
            var attrs = isLoadMembers ? null : attr?.Select(x => x.Value.FromName).Except(new[] { settings.GroupMapping.Member?.ToLowerInvariant() })
                .Distinct().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            var notchecked = attrs?.ToList();
            notchecked?.Add("modifyTimeStamp");
            attrs = notchecked?.ToArray();
            var loginResults = connection.Search(settings.GroupDn, LdapConnection.ScopeSub,
                    GetGroupDateFilter(settings.GroupFilter, changeDate, settings.GroupMapping),
                    attrs /*attrs*/,
                    false /*attrs only*/,
                    searchOptions);

            // Stops at the server total when one is known, as in ParseSearchResult. Roles without
            // Uid are kept only when add is true.
            while (loginResults.HasMore() && (cntTotal == null || cntRead < cntTotal))
            {
                cntRead++;
                try
                {
                    var entry = loginResults.Next();
                    var role = new AdminAddRoleToUser();
                    role.Dn = entry.Dn.ToLowerInvariant();
                    var dict = GetAttributes(settings.GroupMapping);
                    var enumerator = entry.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1024);
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;
                        sbLogAttr.AppendLine($"{attribute.Name}={attribute.StringValue}");
                        MapAttributes(attribute, dict);
                    }
                    _logger.LogInformation($"Group Attributes:{sbLogAttr}");
                    MapGroupRequest(role, dict);
                    _logger.LogInformation($"Get role number {cntRead} with data: name:{role.Name}, ExternalId:{role.Uid};GroupFilter:{settings.GroupFilter}");
                    if (add || !string.IsNullOrEmpty(role.Uid))
                    {
                        requests.Add(role);
                    }
                    else
                    {
                        _logger.LogWarning("Do not sync role: " + role?.Uid);
                    }
                }
                catch (LdapReferralException ex)
                {
                    _logger.LogError(ex, "LdapReferralException exception, " + ex.Message);
                }
            }

            return loginResults;
        }

        /// <summary>
        /// Connects and binds with the service account from settings. Callers wrap the result in
        /// using, and a failed bind throws from Bind.
        /// </summary>
        private LdapConnection GetLdapConnection(LdapSettingsModel settings)
        {
            var ldapConnection = GetConnection(settings);

            ldapConnection.Bind(settings.Login, settings.Password);
            return ldapConnection;
        }

        /// <summary>
        /// Example: filter "(objectClass=user)" with a change date of 1 March 2021 00:00 becomes
        /// "(&amp;(objectClass=user)(modifyTimeStamp&gt;=20210301000000.0Z))". The date is
        /// formatted as given, with no conversion to UTC.
        /// </summary>
        private string GetUserDateFilter(string filter, DateTime? changeDate, LdapFieldsMappingModel mapping)
        {
            // The memberof check ignores case, so a filter containing "memberOf=" gets no date
            // clause, and an empty filter is returned unchanged. The filter is wrapped as it
            // stands, so it must already be in parentheses.
            if (changeDate.HasValue && !string.IsNullOrWhiteSpace(filter) && !filter.ToLower().Contains("memberof"))
            {
                var tmStamp = string.IsNullOrWhiteSpace(mapping.ChangeDate) ? ModifyTimestampField : mapping.ChangeDate;
                filter = "(&" + filter + "(" + tmStamp + ">=" + changeDate.Value.ToString(AdTimeFormat) + "))";
            }
            return filter;
        }

        /// <summary>
        /// Uses the same wrapping as GetUserDateFilter but has no memberof or empty-filter check.
        /// Example: "(objectClass=group)" with no change date is returned unchanged.
        /// </summary>
        private string GetGroupDateFilter(string filter, DateTime? changeDate, LdapFieldsMappingGroupModel mapping)
        {
            if (changeDate.HasValue)
            {
                var tmStamp = string.IsNullOrWhiteSpace(mapping.ChangeDate) ? ModifyTimestampField : mapping.ChangeDate;
                filter = "(&" + filter + "(" + tmStamp + ">=" + changeDate.Value.ToString(AdTimeFormat) + "))";
            }
            return filter;
        }

        private LdapConnection GetConnection(LdapSettingsModel settings)
        {
            var ldapConnection = new LdapConnection();
            _logger.LogInformation("Start connect to " + settings.Server);

            // UseSsl is nullable. Only true turns on SSL, and null or false connect in plain text.
            if (settings.UseSsl == true)
            {
                ldapConnection.SecureSocketLayer = true;
                // Only certificates with no policy errors are accepted.
                ldapConnection.UserDefinedServerCertValidationDelegate
                    += (f, chain, con, cer) => cer == SslPolicyErrors.None;
            }

            // A port of zero or none falls back to the library default port.
            var port = settings.Port ?? LdapConnection.DefaultPort;
            if (port == 0)
            {
                port = LdapConnection.DefaultPort;
            }

            // Connects only; binding is left to the caller.
            ldapConnection.Connect(settings.Server, port);
            return ldapConnection;
        }

        /// <summary>
        /// Checks that the service account can bind, and sends no search. A wrong password fails in
        /// Bind with an LdapException. The Bound check turns any other unbound state into an
        /// ApiException.
        /// </summary>
        public void Test(LdapSettingsModel settings)
        {
            using (var ldapConnection = GetLdapConnection(settings))
            {
                var searchOptions = new LdapSearchConstraints();

                searchOptions.ReferralFollowing = IsReferralFollowing;
                searchOptions.SetControls(new LdapSortControl(new LdapSortKey("sn"), true), GetListControl(0, 10));
                if (!ldapConnection.Bound)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.SettingsErrors.FailLdapAuth, "LDAP " + settings.Login + " has not been Authenthicated");
                }
            }
        }

        /// <summary>
        /// Reads the server's total entry count from the virtual-list response. If that response is
        /// absent, null is returned, which ends the paging loops.
        /// </summary>
        private static int? GetTotalCount(LdapSearchResults? results)
        {
            if (results?.ResponseControls != null)
            {
                // Picks the virtual-list response among the response controls, and SingleOrDefault
                // throws when more than one is present. ContentCount is the server's count of
                // entries matching the search.
                var ctrl = results.ResponseControls
                                          .Select(c => new { c, s = c as LdapVirtualListResponse })
                                          .Where(a => a.s != null)
                                          .Select(a => (LdapVirtualListResponse)a.c)
                                          .SingleOrDefault();

                if (ctrl != null)
                {
                    return ctrl.ContentCount;
                }
            }
            return null;
        }

        /// <summary>
        /// Virtual list view request. Example: page 2 with size 100 gives beforeCount 201 and
        /// offset 99.
        /// </summary>
        private static LdapControl GetListControl(int page, int pageSize)
        {
            // Example: page 0 with size 100 gives beforeCount 1 and offset 99; page 1 gives
            // beforeCount 101.
            int beforeCount = pageSize * page + 1;
            int afterCount = 0;
            int offset = pageSize - 1;
            int contentCount = 0;
            return new LdapVirtualListControl(beforeCount, afterCount, offset, contentCount);
        }

        /// <summary>
        /// A simple paged results request with no cookie, which asks for the first page of up to
        /// pageSize entries.
        /// </summary>
        private static LdapControl GetListControl(int pageSize)
        {
            return new SimplePagedResultsControl(pageSize, null);
        }

        /// <summary>
        /// Collects every batch of 100 into one list, so all users are held in memory together.
        /// </summary>
        public IEnumerable<AddAdminUserRequest> GetAllUsers(LdapSettingsModel settings)
        {
            var requests = new List<AddAdminUserRequest>();

            GetAllUsers(settings, list => requests.AddRange(list), 100);

            return requests;
        }

        /// <summary>
        /// Attribute names requested by Login. Each one falls back to a default when the mapping or
        /// the field is empty, and displayname is always requested. Names are not lower-cased here;
        /// MapAttributes lower-cases incoming names before matching.
        /// </summary>
        IEnumerable<string> ADFields(LdapFieldsMappingModel mapping)
        {
            return new List<string>
            {
                mapping != null && !string.IsNullOrEmpty(mapping.FirstName) ? mapping.FirstName : "givenname",
                mapping != null && !string.IsNullOrEmpty(mapping.SecondName) ? mapping.SecondName : "sn",
                "displayname",
                mapping != null && !string.IsNullOrEmpty(mapping.Email) ? mapping.Email : "mail",
                mapping != null && !string.IsNullOrEmpty(mapping.Phone) ? mapping.Phone : "telephonenumber",
                mapping != null && !string.IsNullOrEmpty(mapping.AdditionalPhoneNumber) ? mapping.AdditionalPhoneNumber : "mobile",
                mapping != null && !string.IsNullOrEmpty(mapping.Login) ? mapping.Login : "samaccountname",
                mapping != null && !string.IsNullOrEmpty(mapping.PrincipalName) ? mapping.PrincipalName : "userprincipalname",

            };
        }

        /// <summary>
        /// Builds the user mapping keyed by internal field names, with each FromName lower-cased so
        /// it matches the lower-cased attribute names used in MapAttributes. If no UId mapping is
        /// set, four identifier candidates are requested, and MapRequest picks among them.
        /// </summary>
        public Dictionary<string, LdapAttributeModel> GetAttributes(LdapFieldsMappingModel mapping)
        {
            var dict = new Dictionary<string, LdapAttributeModel>(10);
            if (mapping == null)
            {
                return dict;
            }

            // A configured UId replaces all four identifier candidates with a single FieldUId
            // entry.
            if (!string.IsNullOrWhiteSpace(mapping.UId))
            {
                dict[FieldUId] = new LdapAttributeModel { Name = FieldUId, FromName = mapping.UId.ToLowerInvariant() };
            }
            else
            {
                dict[FieldAdUId] = new LdapAttributeModel { Name = FieldAdUId, FromName = "objectSid".ToLowerInvariant() };
                dict[FieldIpaUId] = new LdapAttributeModel { Name = FieldIpaUId, FromName = "ipaNTSecurityIdentifier".ToLowerInvariant() };
                dict[FieldipaUniqueID] = new LdapAttributeModel { Name = FieldipaUniqueID, FromName = "ipaUniqueID".ToLowerInvariant() };
                // This entry is stored under the uidNumber key but named like ipaUniqueID, so
                // MapRequest treats it through the ipaUniqueID rule.
                dict[FielduidNumber] = new LdapAttributeModel { Name = FieldipaUniqueID, FromName = "uidNumber".ToLowerInvariant() };
            }

            // The fields from here on always get an entry, with a fixed default attribute when the
            // mapping leaves them empty. Example: an empty Notes mapping reads description.
            dict[FieldNotes] = new LdapAttributeModel { Name = FieldNotes, FromName = !string.IsNullOrEmpty(mapping.Notes) ? mapping.Notes.ToLowerInvariant() : "description" };
            dict[FieldSecondName] = new LdapAttributeModel { Name = FieldSecondName, FromName = !string.IsNullOrEmpty(mapping.SecondName) ? mapping.SecondName.ToLowerInvariant() : "sn" };
            // The default middle name is the third word of cn, and the default first name is the
            // first value of givenname; both go through the "[n]" form of MatchAttributes.
            dict[FieldMiddleName] = new LdapAttributeModel { Name = FieldMiddleName, FromName = !string.IsNullOrEmpty(mapping.MiddleName) ? mapping.MiddleName.ToLowerInvariant() : "cn[2]" };
            dict[FieldFirstName] = new LdapAttributeModel { Name = FieldFirstName, FromName = !string.IsNullOrEmpty(mapping.FirstName) ? mapping.FirstName.ToLowerInvariant() : "givenname[0]" };
            dict[FieldPhone] = new LdapAttributeModel { Name = FieldPhone, FromName = !string.IsNullOrEmpty(mapping.Phone) ? mapping.Phone.ToLowerInvariant() : "mobile" };
            dict[FieldPhoneNumber] = new LdapAttributeModel { Name = FieldPhoneNumber, FromName = !string.IsNullOrEmpty(mapping.AdditionalPhoneNumber) ? mapping.AdditionalPhoneNumber.ToLowerInvariant() : "telephonenumber" };
            dict[FieldLogin] = new LdapAttributeModel { Name = FieldLogin, FromName = !string.IsNullOrEmpty(mapping.Login) ? mapping.Login.ToLowerInvariant() : "samaccountname" };
            dict[FieldDepartment] = new LdapAttributeModel { Name = FieldDepartment, FromName = !string.IsNullOrEmpty(mapping.Department) ? mapping.Department.ToLowerInvariant() : "department" };
            dict[FieldPrincipalName] = new LdapAttributeModel { Name = FieldPrincipalName, FromName = !string.IsNullOrEmpty(mapping.PrincipalName) ? mapping.PrincipalName.ToLowerInvariant() : "userprincipalname" };
            dict[FieldEmail] = new LdapAttributeModel { Name = FieldEmail, FromName = !string.IsNullOrEmpty(mapping.Email) ? mapping.Email.ToLowerInvariant() : "mail" };
            if (!string.IsNullOrWhiteSpace(mapping.Organization))
            {
                dict[FieldOrg] = new LdapAttributeModel { Name = FieldOrg, FromName = mapping.Organization.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.City))
            {
                dict[FieldCity] = new LdapAttributeModel { Name = FieldCity, FromName = mapping.City.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.Position))
            {
                dict[FieldPosition] = new LdapAttributeModel { Name = FieldPosition, FromName = mapping.Position.ToLowerInvariant() };
            }
            // Manager and DirectReports are always mapped from fixed attribute names, and no
            // setting changes them.
            dict[FieldaManager] = new LdapAttributeModel { Name = FieldaManager, FromName = "manager".ToLowerInvariant() };

            if (!string.IsNullOrWhiteSpace(mapping.IsDeleted))
            {
                // IsDeleted may name a plain attribute or a rule such as
                // "useraccountcontrol==514". MatchAttributes turns the rule into "1" or "0", and
                // MapRequest reads that value as IsBlocked.
                dict[FieldBlocked] = new LdapAttributeModel { Name = FieldBlocked, FromName = mapping.IsDeleted.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.GroupMember))
            {
                // All three group-membership entries are given a user-member name, not a
                // GroupMember name. MapUserRoles finds them by dictionary key, not by Name.
                dict[FieldGroupMemberField] = new LdapAttributeModel { Name = FieldInUserMemberAdField, FromName = mapping.GroupMember.ToLowerInvariant() };
            }
            else
            {
                dict[FieldGroupMemberAdField] = new LdapAttributeModel { Name = FieldInUserMemberAdField, FromName = "memberOf".ToLowerInvariant() };
                dict[FieldGroupMemberIpaField] = new LdapAttributeModel { Name = FieldInUserMemberIpaField, FromName = "member".ToLowerInvariant() };

            }

            // A configured Image attribute replaces both photo defaults.
            if (!string.IsNullOrWhiteSpace(mapping.Image))
            {
                dict[FieldImage] = new LdapAttributeModel { Name = FieldImage, FromName = mapping.Image.ToLowerInvariant() };
            }
            else
            {
                dict[FieldThumbnailPhoto] = new LdapAttributeModel { Name = FieldThumbnailPhoto, FromName = "thumbnailPhoto".ToLowerInvariant() };
                dict[FieldJpegPhoto] = new LdapAttributeModel { Name = FieldJpegPhoto, FromName = "jpegPhoto".ToLowerInvariant() };
            }

            dict[FieldDirectReports] = new LdapAttributeModel { Name = FieldDirectReports, FromName = "directReports".ToLowerInvariant() };
            if (!string.IsNullOrWhiteSpace(mapping.TeamNumber))
            {
                dict[FieldTeamNumber] = new LdapAttributeModel { Name = FieldTeamNumber, FromName = mapping.TeamNumber.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.LinkEmail))
            {
                dict[FieldLinkEmail] = new LdapAttributeModel { Name = FieldLinkEmail, FromName = mapping.LinkEmail.ToLowerInvariant() };
            }

            return dict;
        }

        /// <summary>
        /// Builds the group mapping. With no user-member field configured, a group is keyed by its
        /// distinguishedName, which is what SetRolesCache and GetRole use.
        /// </summary>
        public Dictionary<string, LdapAttributeModel> GetAttributes(LdapFieldsMappingGroupModel mapping)
        {
            var dict = new Dictionary<string, LdapAttributeModel>(10);
            if (mapping == null)
            {
                return dict;
            }

            // The literal keys and Names "Uid", "Description" and "Name" must equal the property
            // names that MapGroupRequest compares through nameof.
            if (!string.IsNullOrWhiteSpace(mapping.Uid))
            {
                dict["Uid"] = new LdapAttributeModel() { Name = "Uid", FromName = mapping.Uid.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.Description))
            {
                dict["Description"] = new LdapAttributeModel() { Name = "Description", FromName = mapping.Description.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.Member))
            {
                dict[FieldMemeber] = new LdapAttributeModel { Name = FieldMemeber, FromName = mapping.Member.ToLowerInvariant() };
            }

            if (!string.IsNullOrWhiteSpace(mapping.Name))
            {
                dict["Name"] = new LdapAttributeModel { Name = "Name", FromName = mapping.Name.ToLowerInvariant() };
            }

            // A configured UserMemberField replaces the distinguishedName default. Either model
            // fills the role's UserMemberField.
            if (!string.IsNullOrWhiteSpace(mapping.UserMemberField))
            {
                dict[FieldInUserMemberField] = new LdapAttributeModel { Name = FieldInUserMemberField, FromName = mapping.UserMemberField.ToLowerInvariant() };
            }
            else
            {
                dict[FieldInUserMemberAdField] = new LdapAttributeModel { Name = FieldInUserMemberAdField, FromName = "distinguishedName".ToLowerInvariant() };
            }
            return dict;
        }

        /// <summary>
        /// Offers one attribute to every mapping not yet Found. ToList copies the values so
        /// MatchAttributes can change models while they are being enumerated.
        /// </summary>
        private void MapAttributes(LdapAttribute attribute, Dictionary<string, LdapAttributeModel> mapping)
        {
            if (!mapping.Any())
            {
                return;
            }

            // Example: an attribute named "Mail" is lower-cased to "mail" and matches a FromName
            // built from a mapping of "MAIL".
            var attrName = attribute.Name.ToLower();
            foreach (var m in mapping.Values.ToList())
            {
                if (!m.Found)
                {
                    MatchAttributes(attribute, m, attrName);
                }
            }
        }

        /// <summary>
        /// Fills m from one directory attribute according to the shape of m.FromName. The shapes
        /// are "{attr}" templates, "attr[n]" picks of the n-th value or the n-th whitespace word,
        /// "attr==value" and "attr!=value" flags that become "1" or "0", and a plain name that
        /// copies every value. The template and pick forms rewrite m.FromName itself, so one model
        /// can be filled from several attributes until nothing is left to substitute.
        /// </summary>
        public static void MatchAttributes(LdapAttribute attribute, LdapAttributeModel m, string name)
        {
            // fromName is captured once. Every value in the loops below therefore substitutes into
            // the original text, not into a value rewritten earlier in the same call.
            var fromName = m.FromName;
            // A model that has never been offered an attribute keeps null Values.
            if (m.Values == null)
            {
                m.Values = new List<string>();
            }

            // Example: for attribute name "sn" the markers are "{sn}" and "sn[".
            var divider = "{" + name + "}";
            var dividerArray = name + "[";
            // The template form is tested first, so a FromName that has both a brace marker and a
            // bracket marker for this name is treated as a template.
            if (fromName.Contains(divider))
            {
                // Example: FromName "{givenname} {sn}" with givenname "Ann" leaves "Ann {sn}" and
                // Found false. A later sn of "Lee" then gives "Ann Lee" and Found true. For a
                // multi-valued attribute each value rewrites the original template, and the last
                // one remains.
                foreach (var item in attribute.StringValueArray)
                {
                    var val = fromName.Replace(divider, item);

                    m.FromName = val;
                    m.Value = val;
                    // Found stays false while the rewritten template still has an unresolved
                    // "{...}" placeholder, so later attributes in the same entry still get to fill
                    // it.
                    m.Found = !m.FromName.Contains("{");
                    m.Values.Add(val);
                }

                m.BytesValue = attribute.ByteValue;
            }
            else if (fromName.Contains(dividerArray))
            {
                // Example: FromName "cn[2]" with a single cn of "Ivanov Ivan Petrovich" splits on
                // whitespace, and index 2 yields "Petrovich".
                var match = _regexArray.Match(fromName);
                if (match.Success && int.TryParse(match.Groups["word"].Value, out int index))
                {
                    // An attribute with no values in its string array is split from StringValue
                    // instead.
                    if (attribute.StringValueArray.Length == 0)
                    {
                        var strArray = Regex.Split(attribute.StringValue, "\\s+", RegexOptions.Compiled);
                        if (strArray.Length > index)
                        {

                            var val = fromName.Replace($"{dividerArray}{index}]", strArray[index]);
                            m.FromName = val;
                            m.Value = val;
                            m.Found = !m.FromName.Contains("[");
                            m.Values.Add(val);
                        }
                    }
                    else
                    {
                        // A single-valued attribute is split into words, and then the loop below
                        // also runs. For index 0 the whole value can therefore be added after the
                        // first word, and m.Value ends up as the whole string.
                        if (attribute.StringValueArray.Length == 1)
                        {
                            var strArray = Regex.Split(attribute.StringValue, "\\s+", RegexOptions.Compiled);
                            if (strArray.Length > index)
                            {

                                var val = fromName.Replace($"{dividerArray}{index}]", strArray[index]);
                                m.FromName = val;
                                m.Value = val;
                                m.Found = !m.FromName.Contains("[");
                                m.Values.Add(val);
                            }
                        }
                        for (var i = 0; i < attribute.StringValueArray.Length; i++)
                        {
                            if (i == index)
                            {
                                var item = attribute.StringValueArray[i];
                                var val = fromName.Replace($"{dividerArray}{index}]", item);

                                m.FromName = val;
                                m.Value = val;
                                m.Found = !m.FromName.Contains("[");
                                m.Values.Add(val);
                            }
                        }
                    }
                }

                // The raw bytes are stored even when the index was out of range and no value was
                // picked.
                m.BytesValue = attribute.ByteValue;
            }
            else if (fromName.Contains("=="))
            {
                // Example: "useraccountcontrol==514" sets Value "1" only when the attribute equals
                // "514". The attribute name is compared with the part before "==".
                var vals = fromName.Split("==", StringSplitOptions.RemoveEmptyEntries);
                // RemoveEmptyEntries means a rule such as "==514" has only one part and matches
                // nothing.
                if (vals.Length > 1)
                {
                    var field = vals[0];
                    var value = vals[1];
                    // Name and value are split from the rule text, and the name is compared with
                    // the attribute's name.
                    if (name == field)
                    {
                        if (attribute.StringValue != null && attribute.StringValue == value)
                        {
                            m.Value = "1";
                            m.Found = true;
                        }
                        else
                        {
                            // On a mismatch Found stays false and Value keeps "0" unless a later
                            // attribute with the same name matches.
                            m.Value = "0";
                        }

                        m.BytesValue = attribute.ByteValue;
                        return;
                    }
                }
            }
            else if (fromName.Contains("!="))
            {
                // Example: "useraccountcontrol!=512" gives "0" when the value is 512 and "1"
                // otherwise, the reverse of the == form.
                var vals = fromName.Split("!=", StringSplitOptions.RemoveEmptyEntries);
                if (vals.Length > 1)
                {
                    var field = vals[0];
                    var value = vals[1];
                    if (name == field)
                    {
                        if (attribute.StringValue != null && attribute.StringValue == value)
                        {
                            m.Value = "0";
                            m.Found = true;
                        }
                        else
                        {
                            m.Value = "1";
                        }

                        m.BytesValue = attribute.ByteValue;
                        return;
                    }
                }
            }
            else if (m.FromName == name)
            {
                foreach (var val in attribute.StringValueArray)
                {
                    m.Value = val;
                    m.Found = true;
                    m.Values.Add(val);
                }

                m.BytesValue = attribute.ByteValue;
            }
        }

        /// <summary>
        /// Copies group attributes onto the role. Uid is stored hashed with SHA-1, and the raw
        /// value is kept in OriginalUid.
        /// </summary>
        private void MapGroupRequest(AdminAddRoleToUser request, Dictionary<string, LdapAttributeModel> mapping)
        {
            if (!mapping.Any())
            {
                return;
            }

            foreach (var m in mapping.Values)
            {
                _logger.LogInformation(m.ToString());
                // Models are matched by their Name property, not by dictionary key.
                if (nameof(request.Name) == m.Name)
                {
                    request.Name = m.Value;
                }

                if (nameof(request.Description) == m.Name)
                {
                    request.Description = m.Value;
                }

                if (nameof(request.Uid) == m.Name)
                {
                    request.Uid = FileStorage.Core.Helpers.StringHelper.GetSha1Hash(m.Value);
                    request.OriginalUid = m.Value;
                }

                // Appends, so Members must already exist on the role when member values are
                // present; GetRoleMembers creates it before mapping.
                if (FieldMemeber == m.Name && m.Values.FastAny())
                {
                    request.Members.AddRange(m.Values);
                }

                // The three user-member checks fill the same property. GetAttributes creates only
                // one of the first two kinds per group, and a blank value never overwrites.
                if (FieldInUserMemberField == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.UserMemberField = m.Value;
                }

                if (FieldInUserMemberAdField == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.UserMemberField = m.Value;
                }

                if (FieldInUserMemberIpaField == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.UserMemberField = m.Value;
                }
            }
        }

        /// <summary>
        /// Copies mapped values onto the request in dictionary order. Several entries write
        /// ExternalId, and whichever comes last in iteration order wins.
        /// </summary>
        private void MapRequest(AddAdminUserRequest request, Dictionary<string, LdapAttributeModel> mapping)
        {
            if (!mapping.Any())
            {
                return;
            }

            foreach (var m in mapping.Values)
            {
                _logger.LogInformation(m.ToString());

                if (FieldFirstName == m.Name)
                {
                    request.FirstName = m.Value;
                }

                if (FieldSecondName == m.Name)
                {
                    request.Surname = m.Value;
                }

                if (FieldMiddleName == m.Name)
                {
                    request.MiddleName = m.Value;
                }

                if (FieldPhone == m.Name)
                {
                    request.Phone = m.Value;
                }

                if (FieldDepartment == m.Name)
                {
                    request.Department = m.Value;
                }

                if (FieldNotes == m.Name)
                {
                    request.Notes = m.Value;
                }

                if (FieldPhoneNumber == m.Name)
                {
                    request.AdditionalPhoneNumber = m.Value;
                }

                // Login is lower-cased, so one account maps to the same login whatever case the
                // directory returns.
                if (FieldLogin == m.Name)
                {
                    request.Login = m.Value?.ToLowerInvariant();
                }

                if (FieldPrincipalName == m.Name)
                {
                    request.LoginLdap = m.Value;
                }

                if (FieldEmail == m.Name)
                {
                    request.Email = m.Value;
                    // Email confirmation is derived here from whether an email was found.
                    request.IsConfirmed = !string.IsNullOrEmpty(m.Value); //не переделывать ! вставляет только здесь !
                }

                if (FieldOrg == m.Name)
                {
                    request.Organization = m.Value;
                }

                if (FieldCity == m.Name)
                {
                    request.Address = m.Value;
                }

                if (FieldPosition == m.Name)
                {
                    request.Position = m.Value;
                }

                // Example: "1" or "TRUE" set IsBlocked to true, and "0" or "false" set it to
                // false. "yes" leaves it unchanged because it passes neither test.
                if (FieldBlocked == m.Name && !string.IsNullOrEmpty(m.Value) &&
                    (bool.TryParse(m.Value.ToLowerInvariant(), out var boolVal) || m.Value == "1" || m.Value == "0"))
                {
                    request.IsBlocked = boolVal || m.Value == "1";
                }

                // GetUniqueId converts a mapped objectSid from bytes to its S- text. Other UId
                // attributes keep their string value.
                if (FieldUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.ExternalId = GetUniqueId(m);
                }

                // ipaUniqueID only fills ExternalId when nothing set it before, while the
                // objectSid, ipaNTSecurityIdentifier and uidNumber rules overwrite it.
                if (FieldipaUniqueID == m.Name && !string.IsNullOrWhiteSpace(m.Value) && string.IsNullOrWhiteSpace(request.ExternalId))
                {
                    request.ExternalId = m.Value;
                }

                // The AD candidate uses the binary form, so its ExternalId is the S- text and not
                // the raw string.
                if (FieldAdUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.ExternalId = GetSecurityIdentifier(m);
                }

                if (FieldIpaUId == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.ExternalId = m.Value;
                }

                if (FielduidNumber == m.Name && !string.IsNullOrWhiteSpace(m.Value))
                {
                    request.ExternalId = m.Value;
                }

                // The manager attribute holds a DN, which is stored as the manager's LDAP login.
                if (FieldaManager == m.Name)
                {
                    request.ManagerLdapLogin = m.Value;
                }

                if (FieldTeamNumber == m.Name)
                {
                    request.TeamNumber = m.Value;
                }

                if (FieldLinkEmail == m.Name)
                {
                    request.LinkEmail = m.Value;
                }
            }
        }

        /// <summary>
        /// Chooses by the configured attribute name and ignores case.
        /// </summary>
        private string GetUniqueId(LdapAttributeModel ldapAttributeModel)
        {
            if(string.Equals("objectsid", ldapAttributeModel.FromName, StringComparison.InvariantCultureIgnoreCase))
            {
                return GetSecurityIdentifier(ldapAttributeModel);
            }
            return ldapAttributeModel.Value;
        }


        /// <summary>
        /// objectSid arrives as binary and is turned into S- text. Other identifiers are used as
        /// strings.
        /// </summary>
        private string GetUniqueId(LdapAttribute attribute)
        {
            if(string.Equals("objectsid", attribute.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return ConvertByteToStringSid(attribute.ByteValue);
            }
            return attribute.StringValue;

        }

        /// <summary>
        /// Uses the bytes that MatchAttributes stored from the objectSid attribute.
        /// </summary>
        private string GetSecurityIdentifier(LdapAttributeModel attribute)
        {
            return ConvertByteToStringSid(attribute.BytesValue);
        }

        /// <summary>
        /// Renders a binary security identifier as text. Byte 0 is the revision, bytes 1-6 the
        /// authority, byte 7 the count of sub-authorities, and each sub-authority is 4
        /// little-endian bytes from offset 8. Example: revision 1, authority 5 and two
        /// sub-authorities 21 and 1000 give "S-1-5-21-1000". Input shorter than 8 + 4 * count bytes
        /// throws.
        /// </summary>
        private string ConvertByteToStringSid(byte[] sidBytes)
        {
            var strSid = new StringBuilder();
            strSid.Append("S-");

            // Add SID revision.
            strSid.Append(sidBytes[0].ToString());

            // Next six bytes are SID authority value.
            if (sidBytes[6] != 0 || sidBytes[5] != 0)
            {
                var strAuthority =
                    $"0x{sidBytes[1]:2x}{sidBytes[2]:2x}{sidBytes[3]:2x}{sidBytes[4]:2x}{sidBytes[5]:2x}{sidBytes[6]:2x}";
                strSid.Append("-");
                strSid.Append(strAuthority);
            }
            else
            {
                // Path for authority values whose top bytes 5 and 6 are zero. Bytes 1-4 are summed
                // with 8-bit shifts, so bytes {0,0,0,5} in positions 1-4 give 5 * 2^24, not 5.
                long iVal = (sidBytes[1]) +
                (sidBytes[2] << 8) +
                (sidBytes[3] << 16) +
                (sidBytes[4] << 24);
                strSid.Append("-");
                strSid.Append(iVal.ToString());
            }

            // Get sub authority count...
            var iSubCount = Convert.ToInt32(sidBytes[7]);
            int iIndex;
            uint iSubAuth = 0;

            for (var i = 0; i < iSubCount; i++)
            {
                // Sub-authority i starts at byte 8 + 4*i, so the third one (i = 2) is read from
                // bytes 16-19.
                iIndex = 8 + (i * 4);
                iSubAuth = BitConverter.ToUInt32(sidBytes, iIndex);
                strSid.Append("-");
                strSid.Append(iSubAuth);
            }

            return strSid.ToString();
        }


        /// <summary>
        /// Accepts a certificate that has no policy errors. Otherwise it accepts only one whose
        /// hash string equals the literal compared below.
        /// </summary>
        public bool LdapSSLHandler(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            if (certificate.GetCertHashString().Equals("YOUR CERTIFICATE HASH KEY"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds an entry named by settings.DN with objectClass top and person, bound as the service
        /// account.
        /// </summary>
        public void AddLdap(LdapSettingsModel settings, string password, int count)
        {
            using (var ldapConnection = GetLdapConnection(settings))
            {
                // Failures of the add are caught and dropped. Connect and bind failures in
                // GetLdapConnection happen before the try and still reach the caller.
                try
                {
                    var attributeSet = new LdapAttributeSet
                            {
                                new LdapAttribute("objectClass", "top"),
                                new LdapAttribute("objectClass", "person")
                            };

                    var entry = new LdapEntry(settings.DN, attributeSet);
                    ldapConnection.Add(entry);
                }
                catch (Exception)
                {
                }
            }
        }

        public AddUserManager GetSubordinatesByDn(LdapSettingsModel settings, string dn)
        {
            if (string.IsNullOrWhiteSpace(settings.DN))
            {
                throw new InvalidOperationException("DN can not be empty " + settings.Server);
            }

            // Every matching subordinate is read. dn is escaped, and UserFilter is inserted as it
            // stands.
            var filter = $"(&{settings.UserFilter}(manager={EscapeFilterValue(dn)}))";
            // Example: UserFilter "(objectClass=user)" and dn "cn=Boss,dc=corp" give
            // "(&(objectClass=user)(manager=cn=Boss,dc=corp))". An empty UserFilter leaves
            // "(&(manager=...))".
            var attrs = string.IsNullOrWhiteSpace(settings.Mapping.UId) ? SidFields.ToList() : new List<string> { settings.Mapping.UId.ToLowerInvariant() };
            var manager = new AddUserManager { Uids = new List<string>() };
            using (var ldapConnection = GetLdapConnection(settings))
            {
                var searchOptions = new LdapSearchConstraints();
                searchOptions.ReferralFollowing = IsReferralFollowing;

                var loginResults = ldapConnection.Search(settings.DN, LdapConnection.ScopeSub,
                        filter,
                        attrs.ToArray(),
                        false,
                        searchOptions);

                // Results are read without paging, so every subordinate of this manager is
                // collected in one search.
                while (loginResults.HasMore())
                {
                    var entry = loginResults.Next();

                    var enumerator = entry.GetAttributeSet().GetEnumerator();
                    var sbLogAttr = new StringBuilder(1020);
                    var uid = string.Empty;
                    while (enumerator.MoveNext())
                    {
                        var attribute = (LdapAttribute)enumerator.Current;
                        sbLogAttr.AppendLine("User attribute:" + attribute.Name + "=" + attribute.StringValue);

                        // The last attribute enumerated decides the uid, as in ProcessGetUIds.
                        uid = GetUniqueId(attribute);
                    }
                    _logger.LogInformation($"Load subordinate by filter: {filter}. Uid: {uid}");
                    _logger.LogInformation(sbLogAttr.ToString());
                    if (!string.IsNullOrWhiteSpace(uid))
                    {
                        manager.Uids.Add(uid);
                    }
                    else
                    {
                        _logger.LogWarning("Not found enique identificator for AD object");
                    }
                }
            }
            return manager;
        }

        /// <summary>
        /// Escapes the characters that have special meaning in an LDAP filter value (backslash,
        /// asterisk, parentheses and NUL), in the \hex form. Null or empty input is returned as it
        /// is.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Example: "a*(b)" becomes "a\2a\28b\29". Other characters, non-ASCII ones included,
            // are copied unchanged.
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
