/*
 * An authenticated HTTP API for customers (tenants arranged in a parent/child hierarchy). It
 * covers paged search, a tree view, reading, creating, updating, deleting and self-registering
 * customers, per-customer security, LDAP, SMTP and password settings, LDAP sync, storage quotas
 * and email integration. Most actions first check admin rights through ICustomersService.IsAdmin
 * against the caller's roles, and most reject unknown customers with an ApiException. SetSettings
 * and GetInfo work as a pair: SetSettings replaces one section of the stored settings and saves
 * them all. GetInfo rebuilds the full settings view, filling each missing section from the default
 * pack. LDAP sync and email-integration creation are started by publishing bus messages, not done
 * inside the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Api.Host.Models.Customer;
using TORTELIO.Storage.Server.Api.Host.Models.V2.Customers;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Utilities;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.ServerSettings;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Dal.Import.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Common;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Customers.Entities;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Customers;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Users;
using LdapFieldsMappingModel = TORTELIO.Storage.Server.Services.Settings.Entities.LdapFieldsMappingModel;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// Every action needs an authenticated caller except Register and CanRegister, which are marked
    /// AllowAnonymous; the route prefix resolves to api/v2/customer.
    /// </summary>
    [Authorize]
    [Route("api/v2/[controller]")]
    public class CustomerController : BaseControllerV2
    {
        #region Fields
        private readonly ICustomerRepository _customerRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly ICustomersService _customerService;
        private readonly IRegistrationService _registrationService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IUserService _userService;
        private readonly ILdapProviderAuthService _ldapProviderAuthService;
        private readonly IEmailService _emailService;
        private readonly ILogger _logger;
        /// <summary>
        /// The constructor receives an ISingleRmqBus and stores it in this IBusManager field; it is
        /// used only to publish the email-integration and LDAP user-sync messages.
        /// </summary>
        private readonly Bralanor.Msa.RabbitMq.Core.Interfaces.IBusManager _bus;
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserQuotaService _userQuotaService;

        /// <summary>
        /// Used by SetSettings to reset the sync schedule when LDAP settings change, and by
        /// StartLdapSync to read the last sync date.
        /// </summary>
        private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;
        #endregion

        #region constructor
        public CustomerController(ICustomerRepository customerRepository,
            IRoleRepository roleRepository, ICustomersService customerService, IRegistrationService registrationService,
            ICustomerSettingsService customerSettingsService,
            IUserService userService, ILdapProviderAuthService ldapProviderAuthService, IEmailService emailService,
            ILoggerFactory loggerFactory, Bralanor.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus bus, IEmailNotifyService emailNotifyService, IMessageSettingsService messageSettingsService,
            IUserQuotaService userQuotaService,
            ILdapSyncScheduleRepository ldapSyncScheduleRepository)
        {
            _customerRepository = customerRepository;
            _roleRepository = roleRepository;
            _customerService = customerService;
            _registrationService = registrationService;
            _customerSettingsService = customerSettingsService;
            _userService = userService;
            _ldapProviderAuthService = ldapProviderAuthService;
            _emailService = emailService;
            // The logger is created from the factory with this controller as its category; it is
            // used only when resolving the notification email in GetInfo.
            _logger = loggerFactory.CreateLogger<CustomerController>();
            _bus = bus;
            _emailNotifyService = emailNotifyService;
            _messageSettingsService = messageSettingsService;
            _userQuotaService = userQuotaService;
            _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
        }
        #endregion

        #region Methods
        /// <summary>
        ///     Получить список
        /// </summary>
        /// <returns>Список клиентов в иерархии</returns>
        [Route("list")]
        [HttpPost]
        public IActionResult Search([FromBody] GetCustomersRequest request)
        {
            // A missing body is rejected before any lookup, so the code below can read request
            // fields without null checks.
            if (request == null) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CommonErrors.EmptyParameter, "EmptyParameter");
            var model = new BasePagedResponse<CustomerModel>
            {
                TotalCount = 0,
                Items = new List<CustomerModel>(0)
            };

            // Non-super-admins get the list of customer ids that their roles resolve to; super
            // admins get an empty list instead. Either way the list goes to the service as
            // CustomersFilter.
            var filter = !CurrentUser.IsSuperAdmin() ? _customerService.SuccessCustomers(CurrentUser.Roles) : new List<int>(0);

            var listRequest = new GetCustomerListRequest
            {
                Count = request.Count,
                CustomersFilter = filter.ToList(),
                ForceCustomerId = request.ForceCustomerId,
                SkipCustomers = request.SkipCustomers,
                Offset = request.Offset,
                Query = request.Query
            };

            // The service returns one page of customers and, through the out parameter, the total
            // count across all pages, so TotalCount can exceed Items.Count.
            var customers = _customerService.List(listRequest, out var totalCount).ToList();
            model.TotalCount = totalCount;

            // With no matches at all, every caller gets the paged shape with an empty Items list,
            // whatever their admin status.
            if (model.TotalCount == 0) return Ok(model); //возвращаем пустой список т.к. клиентов нет

            // Callers who are not admins get a different response shape, an anonymous object with
            // Count and Data that holds only Id and Title per customer. User and role counts are
            // never computed for them.
            if (!CurrentUser.IsAdmin())
            {
                var data = customers.Select(x => new
                {
                    x.Id,
                    x.Title
                }).ToList();

                var response = new
                {
                    Count = totalCount,
                    Data = data
                };

                return Ok(response);
            }

            // Only the customers on the current page are mapped, so the two count queries below
            // are limited to those ids.
            model.Items = customers.Select(x => MapCustomerModel(x)).ToList();

            var customersIds = customers.Select(x => x.Id).ToList();
            // Each count list is fetched once for the whole page rather than once per customer,
            // then matched in memory by the Entity id.
            var usersCount = _customerRepository.UsersCount(customersIds).ToList();
            var rolesCount = _customerRepository.RolesCount(customersIds).ToList();

            foreach (var item in model.Items)
            {
                // A customer with no row in a count result gets 0. For example, with page ids [5,
                // 7] and user counts only for 5, customer 7 shows UsersCount 0.
                item.UsersCount = usersCount.FirstOrDefault(x => x.Entity == item.Id)?.Count ?? 0;
                item.RolesCount = rolesCount.FirstOrDefault(x => x.Entity == item.Id)?.Count ?? 0;
            }

            return Ok(model);
        }

        /// <summary>
        ///     Создание email интеграции
        /// </summary>
        /// <param name="id">Id клиента</param>
        /// <returns>Email</returns>
        [HttpGet]
        [Route("createEmails")]
        public IActionResult CreateEmails([FromQuery] int? id = null)
        {
            // Without an id the caller's own customer is used, so a bare call creates the
            // integration for the caller's tenant.
            var customerID = id ?? CurrentUser.CustomerId;

            // CheckRights throws on an unknown customer or missing admin rights, so the message
            // below is published only for a customer that exists and that the caller administers.
            var customer = CheckRights(customerID);

            // The integration is only requested here through the bus; the response does not wait
            // for it and returns the customer entity found by CheckRights.
            _bus.Publish(new AutoCreateEmailIntegrationForCustomer()
            {
                CustomerId = customerID
            });

            return Ok(customer);
        }

        /// <summary>
        ///     Получить информацию о клиенте
        /// </summary>
        [HttpGet]
        public IActionResult GetInfo([FromQuery] int id, bool extended = false)
        {
            // Existence is checked before rights, so an unknown id yields CustomerIsNotExists even
            // for a caller with no rights.
            var customer = CheckRights(id);

            // UsersCount takes a list of ids; with a single id the first row, if any, is this
            // customer's count, and no row means 0.
            var usersCount = (_customerRepository.UsersCount(new List<int> { id })).FirstOrDefault()?.Count ?? 0;
            var model = customer.MapCustomerInfoModel(usersCount);

            //Подгружаем информацию о ролях клиента
            model.Roles = _roleRepository.GetByCustomer(new List<int> { customer.Id })
                .Select(x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name
                })
                .ToList();

            //Подгружаем информацию о дочерних клиентов
            model.Children = _customerRepository.GetChild(customer.Id).Select(x => new CatalogValue { Id = x.Id, Name = x.Title }).ToList();

            // Without the extended flag, Settings stays unset and only the basic info, roles and
            // direct children are returned.
            if (extended)
            {
                // Stored settings come first and defaults fill the gaps. Each helper below
                // rebuilds one section of model.Settings, which must already exist, hence the new
                // ServerSettingsModel just above.
                var settings = _customerSettingsService.Get(customer.Id);
                var defaultSettings = _customerService.GetDefaultPackSettings();
                model.Settings = new ServerSettingsModel();

                IpSettings(settings, defaultSettings, model);
                PassEnterSettings(model, settings, defaultSettings);
                LdapSettings(settings, defaultSettings, model);
                NotificationSettings(settings, customer, model);
                PasswordSettings(settings, model);
            }

            return Ok(model);
        }

        /// <summary>
        /// Session duration and the failed-login-count section; a stored zero duration counts as
        /// not set.
        /// </summary>
        private static void PassEnterSettings(CustomerInfoModel model, CustomerSettingDataModel settings, CustomerSettingDataModel defaultSettings)
        {
            // For example, a stored duration of 0 with a default of 60 reports 60, while a stored
            // 15 reports 15.
            model.Settings.SessionDuration = settings.SessionDuration != 0 ? settings.SessionDuration : defaultSettings.SessionDuration;

            // The whole stored PassEnterCount object replaces the default when present; its fields
            // are not merged with the default's.
            var passEnterSetting = settings.PassEnterCount ?? defaultSettings.PassEnterCount;
            model.Settings.PassEnterCount = new TORTELIO.Storage.Server.Contracts.ServerSettings.PassEnterCountModel
            {
                Enabled = passEnterSetting.Enabled,
                Count = passEnterSetting.Count
            };
        }

        /// <summary>
        /// The stored password policy is used when present, otherwise the default pack's policy;
        /// this method fetches the defaults itself rather than taking them as a parameter.
        /// </summary>
        private void PasswordSettings(CustomerSettingDataModel settings, CustomerInfoModel model)
        {
            var passwordSecurity = settings?.PasswordSecurity
                                   ?? _customerService.GetDefaultPackSettings().PasswordSecurity;
            // The two nullable flags report false when not set, so older stored policies without
            // them read as disabled.
            model.Settings.PasswordSecurity = new PasswordSecurityModel
            {
                MinLength = passwordSecurity.MinLength,
                UseCapitalLetters = passwordSecurity.UseCapitalLetters,
                UseDigital = passwordSecurity.UseDigital,
                UseSpecialCharacters = passwordSecurity.UseSpecialCharacters,
                UseLowLetter = passwordSecurity.UseLowLetter ?? false,
                UseAllowedSpecialCharacters = passwordSecurity.UseAllowedSpecialCharacters ?? false,
            };
        }

        /// <summary>
        /// Fills the SMTP section only when an email integration id other than 0 is stored; 0 is
        /// what SetSettings stores when no email is chosen.
        /// </summary>
        private void NotificationSettings(CustomerSettingDataModel settings, Customer customer, CustomerInfoModel model)
        {
            if (settings?.Smtp != null && settings.Smtp.EmailId.GetValueOrDefault() != 0)
            {
                _logger.LogInformation($"Notification email {settings.Smtp.EmailId} for customer {customer.Id}");

                var emailEntity = _emailService.GetEmail(settings.Smtp.EmailId.Value);
                User userEntity = null;
                // The owning user is looked up only when the email integration still exists.
                if (emailEntity != null)
                {
                    userEntity = _userService.GetByIds(new List<long> { emailEntity.UserId }, noCache: false).FirstOrDefault();
                }
                // The SMTP section is created even if the email or its user is not found; in that
                // case User and Email stay unset, so the client sees an empty section.
                model.Settings.Smtp = new TORTELIO.Storage.Server.Contracts.ServerSettings.EmailSettingsModel();
                if (userEntity != null)
                {
                    model.Settings.Smtp.User = new CatalogValue { Id = userEntity.Id, Name = userEntity.Name };
                    model.Settings.Smtp.Email = new CatalogValue { Id = emailEntity.Id, Name = emailEntity.Email };
                }
            }
        }

        /// <summary>
        /// Admin and user IP rules each fall back to the default pack when their stored section is
        /// null.
        /// </summary>
        private static void IpSettings(CustomerSettingDataModel settings, CustomerSettingDataModel defaultSettings, CustomerInfoModel model)
        {
            // Both the IpAdresses and IpAddresses properties of the response get the same list, so
            // clients reading either name see identical data.
            var adminIp = settings.AdminIp ?? defaultSettings.AdminIp;
            model.Settings.AdminIp = new TORTELIO.Storage.Server.Contracts.ServerSettings.IpSettingsModel
            {
                Enabled = adminIp.Enabled,
                IpAdresses = adminIp.IpAddresses,
                IpAddresses = adminIp.IpAddresses
            };

            var userIp = settings.UserIp ?? defaultSettings.UserIp;
            model.Settings.UserIp = new TORTELIO.Storage.Server.Contracts.ServerSettings.IpSettingsModel
            {
                Enabled = userIp.Enabled,
                IpAdresses = userIp.IpAddresses,
                IpAddresses = userIp.IpAddresses
            };
        }

        /// <summary>
        /// Connection fields come from the stored LDAP section or, when absent, from the defaults.
        /// Attribute mappings are taken only from the stored section; defaults are used when that
        /// is missing or LDAP is off.
        /// </summary>
        private void LdapSettings(CustomerSettingDataModel settings, CustomerSettingDataModel defaultSettings, CustomerInfoModel model)
        {
            // The Enabled flag used below comes from whichever section was chosen here, which may
            // be the default one.
            var sldap = settings.Ldap ?? defaultSettings.Ldap;
            model.Settings.Ldap = new TORTELIO.Storage.Server.Contracts.ServerSettings.LdapSettingsModel
            {
                Enabled = sldap.Enabled,
                AccountFilter = sldap.AccountFilter,
                DN = sldap.DN,
                Domain = sldap.Domain,
                GroupDn = sldap.GroupDn,
                GroupEnabled = sldap.GroupEnabled,
                GroupFilter = sldap.GroupFilter,
                Login = sldap.Login,
                Password = sldap.Password,
                Port = sldap.Port,
                Server = sldap.Server,
                UserFilter = sldap.UserFilter,
                UseSsl = sldap.UseSsl
            };

            // The mapping is read from the stored settings only; the default section's mapping is
            // not consulted.
            var mapping = settings.Ldap?.Mapping;
            var ldap = model.Settings.Ldap;
            // This branch and the one below are exclusive: the second condition is true exactly
            // when this one is false, so one of them always sets Mapping and GroupMapping.
            if (sldap.Enabled && mapping != null)
            {
                ldap.Mapping = new TORTELIO.Storage.Server.Contracts.ServerSettings.LdapFieldsMapping
                {
                    BirthDate = mapping.BirthDate,
                    Email = mapping.Email,
                    FirstName = mapping.FirstName,
                    Login = mapping.Login,
                    Phone = mapping.Phone,
                    PrincipalName = mapping.PrincipalName,
                    SecondName = mapping.SecondName,
                    City = mapping.City,
                    Position = mapping.Position,
                    Organization = mapping.Organization,
                    IsDeleted = mapping.IsDeleted,
                    MiddleName = mapping.MiddleName,
                    TeamNumber = mapping.TeamNumber,
                    LinkEmail = mapping.LinkEmail,
                };

                // A stored LDAP section without a group mapping yields an empty group mapping,
                // with all four fields unset.
                var mappingGroup = settings.Ldap.GroupMapping ?? new LdapFieldsMappingGroupModel();
                ldap.GroupMapping = new LdapGroupFieldsMapping
                {
                    Description = mappingGroup.Description,
                    Name = mappingGroup.Name,
                    Uid = mappingGroup.Uid,
                    Member = mappingGroup.Member
                };
            }

            // Disabled LDAP, or enabled LDAP with no stored mapping, shows the service's default
            // field mapping instead.
            if (!sldap.Enabled || (sldap.Enabled && mapping == null))
            {
                // TeamNumber and LinkEmail are not copied from the default mapping, so they stay
                // unset in this branch.
                var m = _customerSettingsService.GetDefaultLdapMapFields();
                ldap.Mapping = new TORTELIO.Storage.Server.Contracts.ServerSettings.LdapFieldsMapping
                {
                    BirthDate = m.BirthDate,
                    Email = m.Email,
                    FirstName = m.FirstName,
                    Login = m.Login,
                    Phone = m.Phone,
                    PrincipalName = m.PrincipalName,
                    SecondName = m.SecondName,
                    City = m.City,
                    Position = m.Position,
                    Organization = m.Organization,
                    IsDeleted = m.IsDeleted,
                    MiddleName = m.MiddleName,
                };

                // The group mapping here is fixed in code, not taken from the default settings
                // service.
                ldap.GroupMapping = new LdapGroupFieldsMapping
                {
                    Description = "description",
                    Member = "member",
                    Name = "cn",
                    Uid = "objectSid"
                };
            }
        }

        /// <summary>
        /// Shared guard that returns the customer entity so callers can use it without a second
        /// lookup.
        /// </summary>
        private Customer CheckRights(int id)
        {
            var customer = _customerService.Get(id);
            // Existence is checked before rights, so unknown ids give BadRequest rather than
            // NotAcceptable.
            if (customer == null) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.CustomerIsNotExists, "CustomerIsNotExists");

            // Rights are checked for the customer id itself through the caller's roles, not for
            // its parent.
            if (!_customerService.IsAdmin(CurrentUser.Roles, id)) throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");

            return customer;
        }

        /// <summary>
        /// Unlike CheckRights, rights are checked before existence here, so a caller without rights
        /// gets NoRights even for an unknown id.
        /// </summary>
        [HttpDelete]
        public IActionResult Delete([FromQuery] int id)
        {
            if (!_customerService.IsAdmin(CurrentUser.Roles, id)) throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");

            var customer = _customerService.Get(id);
            if (customer == null) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.CustomerIsNotExists, "CustomerIsNotExists");
            _customerService.Delete(customer);
            return Ok();
        }

        [HttpPut]
        public IActionResult Update([FromBody] CustomerInfoModel customer)
        {
            // The steps run in order: body, rights on the customer, hierarchy rule, title, rights
            // on a new parent, then the update. Any failure throws before anything is written.
            if (customer == null) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CommonErrors.EmptyParameter, "EmptyParameter");

            // Rights are checked on the customer being edited; rights on its new parent are
            // checked further down.
            if (!_customerService.IsAdmin(CurrentUser.Roles, customer.Id)) throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");
            var rootCustomer = _customerService.GetRootCustomer(customer.Id);
            // The parent rule applies only outside SaaS mode; in SaaS mode any customer may be
            // saved without a parent.
            if (!_messageSettingsService.IsSaas())
            {
                // The root customer of this customer's hierarchy is exempt, while every other
                // customer needs a parent that is not itself.
                if (customer.Id != rootCustomer.Id)
                {
                    if (customer.Parent == null || customer.Parent.Id == customer.Id) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.ParentNotSet, "ParentNotSet");
                }
            }

            // Only null or empty titles are rejected here; a title made only of spaces passes this
            // check.
            if (string.IsNullOrEmpty(customer.Title)) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.EmptyCustomerName, "EmptyCustomerName");

            // A new parent requires admin rights to that parent, as in Add.
            if (customer.Parent != null && customer.Parent.Id != customer.Id)
            {
                // The stored parent id is read through the same mapping used by GetInfo; for a
                // customer that no longer exists, the id is null.
                var currentParentId = _customerService.Get(customer.Id)?.MapCustomerInfoModel(0).Parent?.Id;
                // The extra rights check runs only when the parent changes. For example, a stored
                // parent 3 with request parent 3 skips it, while request parent 4 needs admin
                // rights on customer 4.
                if (customer.Parent.Id != currentParentId && !_customerService.IsAdmin(CurrentUser.Roles, (int)customer.Parent.Id)) throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "Don't have rights to parent customer");
            }

            // The whole posted model is mapped to an entity and passed to the service, which
            // performs the update.
            var c = customer.MapCustomer();
            _customerService.Update(c);
            return Ok();
        }

        [HttpPost]
        [Route("")]
        public IActionResult Add([FromBody] CustomerInfoModel customer)
        {
            // Creation requires admin rights on the parent, not on the new customer, since it has
            // no rights of its own yet.
            if (customer == null) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.EmptyCustomer, "EmptyCustomer");

            var user = CurrentUser;
            // As in Update, the parent rule applies only outside SaaS mode.
            if (!_messageSettingsService.IsSaas())
            {
                // Here the exemption is by the literal id 1 instead of a root-customer lookup.
                if (customer.Id != 1)
                {
                    if (customer.Parent == null || customer.Parent.Id == customer.Id) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.RoleErrors.CanNotSelfParent, "CanNotSelfParent");
                }
            }

            // Parent.Id is read without a null check, so this line relies on a parent being
            // present in the request.
            if (!_customerService.IsAdmin(user.Roles, (int)customer.Parent.Id)) throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "Don't have rights to parent customer");

            // Unlike Update, a title made only of spaces is rejected here.
            if (String.IsNullOrWhiteSpace(customer.Title)) throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.EmptyCustomerName, "EmptyCustomerName");

            // The service receives the posted model and the calling user and returns the created
            // result, which is sent back as is.
            return Ok(_customerService.AddNew(customer, user, true));
        }

        /// <summary>
        /// Open to anonymous callers; the request model and the current user are passed to the
        /// registration service, and its result is returned unchanged.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("Register")]
        public IActionResult Register([FromBody] CustomerInfoModel customer)
        {
            return Ok(_registrationService.Register(customer, CurrentUser));
        }

        /// <summary>
        /// Anonymous check used before registration; the service's answer is wrapped in a Data
        /// property.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("IsCanAddUser")]
        public IActionResult CanRegister([FromQuery] int customerId)
        {
            return Ok(new
            {
                Data = _registrationService.IsCanAddUser(customerId)
            });
        }

        /// <summary>
        /// One call updates one settings section chosen by settings.Type. The stored settings are
        /// loaded, that section is replaced, and everything is saved back, so the other sections
        /// stay as they were.
        /// </summary>
        [HttpPost]
        [Route("settings")]
        public IActionResult SetSettings([FromBody] SetCustomerSettingsModel settings)
        {
            if (settings == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.EmptySettings,
                    "EmptyParameter");


            if (!_customerService.IsAdmin(CurrentUser.Roles, settings.CustomerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");

            // Loaded after the rights check and changed in place by the switch below; nothing is
            // written until Save at the end.
            var s = _customerSettingsService.Get(settings.CustomerId);

            // Each case reads only its own section of settings.Settings, so the client has to fill
            // the section that matches Type.
            switch (settings.Type)
            {
                case CustomerSettingType.UserIpType:
                    {
                        var userIp = settings.Settings.UserIp;

                        // Enabling the filter needs at least one address in either of the two
                        // lists. A disabled filter may be saved with both lists empty.
                        if (userIp.Enabled && !userIp.IpAdresses.FastAny() && !userIp.IpAddresses.FastAny())
                        {
                            return BadRequest("Don't set ip addresses");
                        }

                        var ipAddresses = new List<string>();

                        // Entries from both request lists are merged into one stored list. Each
                        // entry must parse as a single IP address or as an IpRange, or the whole
                        // request fails before anything is saved.
                        foreach (var item in userIp.IpAdresses ?? new List<string>(0))
                        {
                            var range = default(IpRange);
                            // The parsed range itself is not kept; only the original string is
                            // stored.
                            if (!IPAddress.TryParse(item, out _) && !IpRange.TryParse(item, out range))
                            {
                                return BadRequest("Incorrect Ip address");
                            }

                            ipAddresses.Add(item);
                        }

                        // The second list is checked with the same rules and appended after the
                        // first, so duplicates between the two lists are kept.
                        foreach (var item in userIp.IpAddresses ?? new List<string>(0))
                        {
                            var range = default(IpRange);
                            if (!IPAddress.TryParse(item, out _) && !IpRange.TryParse(item, out range))
                            {
                                return BadRequest("Incorrect Ip address");
                            }

                            ipAddresses.Add(item);
                        }

                        // The stored section is replaced entirely; the lists sent in this request
                        // become the full allowed set.
                        s.UserIp = new Server.Services.Settings.Entities.IpSettingsModel { Enabled = userIp.Enabled, IpAddresses = ipAddresses };

                        break;
                    }
                case CustomerSettingType.AdminIpType:
                    {
                        var adminIp = settings.Settings.AdminIp;

                        if (adminIp.Enabled && !adminIp.IpAdresses.FastAny() && !adminIp.IpAddresses.FastAny())
                        {
                            return BadRequest("Don't set ip addresses");
                        }

                        var ipAddresses = new List<string>();
                        foreach (var item in adminIp.IpAdresses ?? new List<string>(0))
                        {
                            var range = default(IpRange);
                            if (!IPAddress.TryParse(item, out _) && !IpRange.TryParse(item, out range))
                            {
                                return BadRequest("Incorrect Ip address");
                            }

                            ipAddresses.Add(item);
                        }

                        foreach (var item in adminIp.IpAddresses ?? new List<string>(0))
                        {
                            var range = default(IpRange);
                            if (!IPAddress.TryParse(item, out _) && !IpRange.TryParse(item, out range))
                            {
                                return BadRequest("Incorrect Ip address");
                            }

                            ipAddresses.Add(item);
                        }

                        s.AdminIp = new Server.Services.Settings.Entities.IpSettingsModel { Enabled = adminIp.Enabled, IpAddresses = ipAddresses };

                        break;
                    }

                case CustomerSettingType.PassEnterCountType:
                    {
                        var passEnterCount = settings.Settings.PassEnterCount;
                        // The section is stored as sent, with no check on Count.
                        s.PassEnterCount = new Server.Services.Settings.Entities.PassEnterCountModel
                        {
                            Enabled = passEnterCount.Enabled,
                            Count = passEnterCount.Count
                        };
                        break;
                    }

                case CustomerSettingType.SessionDurationType:
                    {
                        // Only exactly zero is rejected; any other value is stored as sent.
                        if (settings.Settings.SessionDuration == 0)
                        {
                            return BadRequest("SessionDuration must be more than 0 minutes");
                        }

                        s.SessionDuration = settings.Settings.SessionDuration;
                        break;
                    }

                case CustomerSettingType.LdapType:
                    {
                        var sldap = settings.Settings.Ldap;

                        s.Ldap = new Server.Services.Settings.Entities.LdapSettingsModel
                        {
                            Enabled = sldap.Enabled,
                            Login = sldap.Login,
                            Password = sldap.Password,
                            Server = sldap.Server,
                            Port = sldap.Port,
                            Domain = sldap.Domain,
                            DN = sldap.DN,
                            UseSsl = sldap.UseSsl,
                            UserFilter = sldap.UserFilter,
                            AccountFilter = sldap.AccountFilter,
                            GroupDn = sldap.GroupDn,
                            GroupEnabled = sldap.GroupEnabled,
                            GroupFilter = sldap.GroupFilter
                        };

                        // Connection fields are stored whether or not LDAP is enabled; only the
                        // mapping and the auth type depend on the flag.
                        if (sldap.Enabled)
                        {
                            // When LDAP is enabled the request has to carry Mapping, because every
                            // field is copied from it without a null check.
                            var mapping = new LdapFieldsMappingModel
                            {
                                BirthDate = sldap.Mapping.BirthDate,
                                Email = sldap.Mapping.Email,
                                FirstName = sldap.Mapping.FirstName,
                                Login = sldap.Mapping.Login,
                                Phone = sldap.Mapping.Phone,
                                PrincipalName = sldap.Mapping.PrincipalName,
                                SecondName = sldap.Mapping.SecondName,
                                City = sldap.Mapping.City,
                                Organization = sldap.Mapping.Organization,
                                Position = sldap.Mapping.Position,
                                IsDeleted = sldap.Mapping.IsDeleted,
                                MiddleName = sldap.Mapping.MiddleName,
                                TeamNumber = sldap.Mapping.TeamNumber,
                                LinkEmail = sldap.Mapping.LinkEmail,
                            };

                            // A missing group mapping is stored as an empty one, with all four
                            // fields unset.
                            var groupMapping = sldap.GroupMapping ?? new LdapGroupFieldsMapping();
                            s.Ldap.GroupMapping = new LdapFieldsMappingGroupModel
                            {
                                Uid = groupMapping.Uid,
                                Name = groupMapping.Name,
                                Description = groupMapping.Description,
                                Member = groupMapping.Member,
                            };
                            s.Ldap.Mapping = mapping;

                            // The customer's auth type and the sync schedule change before Save
                            // runs. The schedule record is written with only CustomerId set.
                            _customerRepository.UpdateAuthType(settings.CustomerId, CustomerAuthType.LDAP);
                            _ldapSyncScheduleRepository.SetLastDate(new LdapSyncSchedule
                            {
                                CustomerId = settings.CustomerId
                            });
                        }
                        //в другом случае ставим дефолтные поля
                        else
                        {
                            // When LDAP is off, the stored mapping is reset to the defaults and
                            // the customer goes back to database authentication; the schedule is
                            // written the same way.
                            s.Ldap.Mapping = _customerSettingsService.GetDefaultLdapMapFields();
                            _customerRepository.UpdateAuthType(settings.CustomerId, CustomerAuthType.Database);
                            _ldapSyncScheduleRepository.SetLastDate(new LdapSyncSchedule
                            {
                                CustomerId = settings.CustomerId
                            });
                        }
                        break;
                    }
                case CustomerSettingType.Smtp:
                    {
                        // The stored value is the id of the chosen email integration, or 0 when
                        // none is chosen; GetInfo reads 0 as no notification email.
                        var smtp = settings.Settings.Smtp;

                        //id email integration
                        s.Smtp = new Server.Services.Settings.Entities.EmailSettingsModel { EmailId = smtp?.Email?.Id ?? 0 };
                        break;
                    }
                case CustomerSettingType.PasswordSecurity:
                {
                    var passwordSecurity = settings.Settings?.PasswordSecurity;
                    // This is the only case that also guards against a missing Settings object; it
                    // throws instead of returning BadRequest.
                    if (passwordSecurity is null)
                    {
                        throw new ApiException(
                            ApiStatusCode.BadRequest,
                            ErrorCodes.CustomerErrors.NotConfiguredPasswordSecurity,
                            nameof(ErrorCodes.CustomerErrors.NotConfiguredPasswordSecurity)
                        );
                    }

                    // The range is inclusive: 8 and 30 are accepted, 7 and 31 are rejected.
                    if (passwordSecurity.MinLength < 8 || passwordSecurity.MinLength > 30)
                    {
                        throw new ApiException(
                            ApiStatusCode.BadRequest,
                            ErrorCodes.CustomerErrors.IncorrectPasswordSecurityMinLength,
                            nameof(ErrorCodes.CustomerErrors.IncorrectPasswordSecurityMinLength)
                        );
                    }

                    s.PasswordSecurity = new Server.Services.Settings.Entities.PasswordSecurity
                    {
                        MinLength = passwordSecurity.MinLength,
                        UseCapitalLetters = passwordSecurity.UseCapitalLetters,
                        UseDigital = passwordSecurity.UseDigital,
                        UseSpecialCharacters = passwordSecurity.UseSpecialCharacters,
                        UseLowLetter = passwordSecurity.UseLowLetter,
                        UseAllowedSpecialCharacters = passwordSecurity.UseAllowedSpecialCharacters,
                    };
                    break;
                }

                // An unrecognised type changes nothing, but the loaded settings are still saved
                // unchanged.
                default: break;
            }

            // Every section is written back together, which is why each case edits the loaded
            // object instead of building a new one.
            _customerSettingsService.Save(settings.CustomerId, s);

            return Ok();
        }

        /// <summary>
        /// Overload of SetSettings bound to its own route. It reports, for each posted customer id,
        /// whether email notification settings exist, as pairs of Key and Value in the order
        /// posted, with repeated ids repeated.
        /// </summary>
        [HttpPost]
        [Route("hasemailsettings")]
        public IActionResult SetSettings([FromBody] int[] customers)
        {
            var data = new List<KeyValuePair<int, bool>>();
            // One service call per id; the answers are collected in order before the response is
            // built.
            foreach (var item in customers)
            {
                var hasSettings = _emailNotifyService.HasEmailSettings(item);
                data.Add(new KeyValuePair<int, bool>(item, hasSettings));
            }

            return Ok(new
            {
                Data = data.Select(x => new { x.Key, x.Value }).ToList()
            });
        }

        /// <summary>
        /// The steps run in order: rights, existence, a connection test with the stored LDAP
        /// settings, a role sync, a mapping check, then publishing the user-sync message. Any step
        /// that throws stops the sync before the message is sent.
        /// </summary>
        [HttpGet]
        [Route("startldapSync")]
        public IActionResult StartLdapSync([FromQuery] int customerId)
        {
            if (!_customerService.IsAdmin(CurrentUser.Roles, customerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");

            var customer = _customerService.Get(customerId);
            if (customer == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.CustomerIsNotExists,
                    "CustomerIsNotExists");

            var cs = _customerSettingsService.Get(customerId);

            // Called before any sync work, so that settings failing the test stop the whole
            // request.
            _ldapProviderAuthService.Test(cs.Ldap);

            // The last sync date is read before the role sync runs; a customer with no schedule
            // record passes a null ChangeDate.
            var scheduleData = _ldapSyncScheduleRepository.Get(customerId);

            // The role sync receives a UTC cutoff ten minutes before now; for example, a call at
            // 12:00 UTC passes 11:50 UTC.
            _ldapProviderAuthService.GetAllRoles(cs.Ldap, false, customerId, DateTime.Now.ToUniversalTime().AddMinutes(-10));

            //Проверяем маппировку аттрибутов под LdapProvider
            _ldapProviderAuthService.CheckMapping(cs.Ldap);

            // Settings are read again so that the published message carries what is stored after
            // the calls above, not the copy loaded earlier.
            cs = _customerSettingsService.Get(customerId);

            // User import runs in the message consumer; this request returns as soon as the
            // message is published.
            _bus.Publish(new GetUserByLdapMessage
            {
                Customer = customer,
                Settings = cs.Ldap,
                ChangeDate = scheduleData?.LastDate
            });

            return Ok();
        }

        /// <summary>
        /// Получить квоту клиента
        /// </summary>
        /// <param name="id">Id клиента</param>
        /// <returns></returns>
        [HttpGet]
        [Route("quota")]
        public IActionResult GetQuota([FromQuery] int id)
        {
            // Existence is checked before rights, the same order as in CheckRights.
            var customer = _customerService.Get(id);
            if (customer == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.CustomerIsNotExists,
                    "CustomerIsNotExists");

            // Reading a quota needs the same admin rights as changing it.
            if (!_customerService.IsAdmin(CurrentUser.Roles, id))
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");

            return Ok(_userQuotaService.GetCustomerQuota(customer));
        }

        [HttpPost]
        [Route("quota")]
        public IActionResult SetQuota([FromBody] CustomerQuotaInfo request)
        {
            // The body is read without a null check, so the quota request has to be present.
            var customer = _customerService.Get(request.CustomerId);
            if (customer == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.CustomerErrors.CustomerIsNotExists,
                    "CustomerIsNotExists");

            if (!_customerService.IsAdmin(CurrentUser.Roles, request.CustomerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.CommonErrors.NoRights, "NoRights");

            // The size is passed to the quota service as received, with no range check here.
            _userQuotaService.SetCustomerQuota(customer, request.QuotaSize);
            return Ok();
        }

        [HttpGet]
        [Route("tree")]
        public IActionResult GetTree([FromQuery] string query)
        {
            // The service builds the tree from the caller and the optional search text; this
            // action adds no rights check of its own.
            var customers = _customerService.TreeList(CurrentUser, query);

            // Only Items is set, so TotalCount stays at its default value in the tree response.
            var response = new BasePagedResponse<CustomerModel>
            {
                Items = customers.ToList()
            };

            return Ok(response);
        }

        /// <summary>
        /// Copies the basic fields, with CreatedAt reported as DateOfCreate. UsersCount and
        /// RolesCount are left unset here, and Search fills them afterwards.
        /// </summary>
        private CustomerModel MapCustomerModel(Customer customer)
        {
            return new CustomerModel
            {
                Id = customer.Id,
                Title = customer.Title,
                Company = customer.Company,
                DateOfCreate = customer.CreatedAt,
                ParentName = customer.ParentName,
                IsParentSettings = customer.IsParentSettings,
                OwnerId = customer.OwnerId,
                Domain = customer.Domain,
                Alias = customer.Alias
            };
        }

        #endregion
    }
}
