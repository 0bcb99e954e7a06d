/*
 * Registers customers and adds users. Register checks a message setting and the request, then
 * creates the customer. It then creates the owner through AddUserByAdmin, gives him the customer's
 * Admin roles and makes him owner. AddUserByAdmin derives the login and external id and places the
 * user under the given customer or an Organization customer. It refuses duplicates, saves user and
 * contact, then adds IntraNetUsers roles, an optional quota and an e-mail confirmation.
 * IsCanAddUser compares a customer's user count with its tenant quota in hosted mode.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// New customers with their owner, and users an administrator (or a directory import) adds.
    /// A new user joins the role of all users of his customer.
    /// </summary>
    public class RegistrationService : IRegistrationService
    {
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;
        private readonly IRoleService _roleService;
        private readonly IRoleRepository _roleRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly ICustomersService _customersService;
        private readonly IPasswordService _passwordService;
        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly ITenantQuotaRepository _tenantQuotaRepository;
        private readonly IChatUserManager _userManager;
        private readonly IMessageSettingsService _messageSettingsService;

        public RegistrationService(IUserService userService, IUserRepository userRepository, IRoleService roleService,
            IRoleRepository roleRepository, ICustomerRepository customerRepository, ICustomersService customersService,
            IPasswordService passwordService, IConfirmRequestsRepository confirmRequestsRepository,
            IUserQuotasRepository userQuotasRepository, ITenantQuotaRepository tenantQuotaRepository,
            IChatUserManager userManager, IMessageSettingsService messageSettingsService)
        {
            _userService = userService;
            _userRepository = userRepository;
            _roleService = roleService;
            _roleRepository = roleRepository;
            _customerRepository = customerRepository;
            _customersService = customersService;
            _passwordService = passwordService;
            _confirmRequestsRepository = confirmRequestsRepository;
            _userQuotasRepository = userQuotasRepository;
            _tenantQuotaRepository = tenantQuotaRepository;
            _userManager = userManager;
            _messageSettingsService = messageSettingsService;
        }

        /// <summary>
        /// Open only while the message setting Can.Register.Customer is set. The owner
        /// (customer.Owner) becomes the first user and administrator of the new customer.
        /// </summary>
        public CustomerInfoModel Register(CustomerInfoModel customer, User user)
        {
            // Any non-empty value opens registration; a null or empty one answers Forbidden.
            if (string.IsNullOrEmpty(_messageSettingsService.Get(MessageKeys.CanRegisterCustomer)))
                throw new ApiException(ApiStatusCode.Forbidden, $"Please set up parameter in MessageSettings {MessageKeys.CanRegisterCustomer}");
            // Email needs non-whitespace text, while Password only needs to be non-empty, so a
            // password of spaces passes.
            if (string.IsNullOrWhiteSpace(customer?.Title) || string.IsNullOrWhiteSpace(customer.Owner?.Email) || string.IsNullOrEmpty(customer.Owner.Password))
                throw new ApiException(ApiStatusCode.BadRequest, "EmptyParameter");
            // The existence check and the stored Company use the same value, with Company falling
            // back to Title.
            if (_customersService.IsExists(customer.Company ?? customer.Title))
                throw new ApiException(ApiStatusCode.Conflict, "CustomerExists");

            customer.Company ??= customer.Title;
            var owner = customer.Owner;
            var result = _customersService.AddNew(customer, user, true);

            // SkipAddCustomerIfNotExists keeps AddUserByAdmin on the new customer's id, so the
            // owner also gets that customer's IntraNetUsers roles.
            var ownerUser = AddUserByAdmin(new AddAdminUserRequest
            {
                CustomerId = result.Id,
                SkipAddCustomerIfNotExists = true,
                FirstName = owner.FirstName,
                Surname = owner.Surname,
                Email = owner.Email,
                Password = owner.Password
            });
            // Adds every Admin-type role of the new customer. The cache reset after it lets role
            // lookups see the change.
            _roleRepository.AddUserRole(ownerUser.Id, _roleService.GetByCustomer(new List<int> { result.Id }).Where(x => x.Type == RoleType.Admin).Select(x => x.Id));
            _roleService.ResetUserCache(ownerUser.Id);
            // Runs after the owner user exists, because his id is passed here.
            _customersService.ChangeOwner(result.Id, ownerUser.Id);

            result.OwnerId = ownerUser.Id;
            // The returned owner model carries no password.
            result.Owner = new CustomerOwnerModel { Id = ownerUser.Id, FirstName = owner.FirstName, Surname = owner.Surname, Email = owner.Email };
            return result;
        }

        /// <summary>
        /// A user whose external id, e-mail or login is taken is refused with 409. Unless
        /// SkipAddCustomerIfNotExists, a named Organization becomes (or is found as) a customer
        /// under CustomerId, and the user goes there. An unconfirmed e-mail gets its confirmation
        /// link.
        /// </summary>
        public ChatUserShort AddUserByAdmin(AddAdminUserRequest request)
        {
            var phone = request.Phone?.ParsePhone()?.NormalizePhone();
            // Takes the first non-null of Login, Email and the normalized phone, lowercased. ??
            // skips only null, so an empty Login is kept and then refused as EmptyParameter.
            var login = (request.Login ?? request.Email ?? phone)?.ToLowerInvariant();
            if (string.IsNullOrEmpty(login))
                throw new ApiException(ApiStatusCode.BadRequest, "EmptyParameter");

            // A CustomerId of 0 becomes 1 here, and that id is also the parent for the
            // Organization lookup below.
            var customerId = request.CustomerId == 0 ? 1 : request.CustomerId;
            if (!request.SkipAddCustomerIfNotExists && !string.IsNullOrWhiteSpace(request.Organization))
            {
                // The Organization is looked up by name under customerId, or created there as a
                // child when absent; its id replaces customerId. Example: CustomerId 0 with
                // Organization "Sales" looks for "Sales" under customer 1, or else adds it with
                // ParentId 1.
                customerId = (_customersService.GetByName(request.Organization, customerId).FirstOrDefault()
                              ?? _customersService.Add(new Customer { Title = request.Organization, Company = request.Organization, ParentId = customerId })).Id;
            }

            // The external id falls back to Email, then to the login. It is stored on the contact
            // and used in the password hash, which is what AuthService.Login expects.
            var externalId = request.ExternalId ?? request.Email ?? login;
            // Three duplicate checks run in turn: external id, then e-mail when one is given, then
            // login. Any hit refuses the request with Conflict.
            var existing = _userRepository.GetExternalId(externalId)
                           ?? (string.IsNullOrEmpty(request.Email) ? null : _userRepository.GetByEmail(request.Email))
                           ?? _userRepository.Get(login);
            if (existing != null)
                throw new ApiException(ApiStatusCode.Conflict, $"User already exists: {existing.Id}, login:{login}");

            // The contact login takes LoginLdap when given, so it can differ from the user's
            // login. The extra profile fields are kept as JSON in ContactAdditional.
            var contact = new Contact
            {
                Type = request.UserType,
                FirstName = request.FirstName,
                Surname = request.Surname,
                MiddleName = request.MiddleName,
                Email = request.Email,
                IsConfirmed = request.IsConfirmed,
                PhoneNumber = phone,
                Login = request.LoginLdap ?? login,
                ExternalId = externalId,
                BirthDate = request.BirthDate,
                Notes = request.Notes,
                Department = request.Department,
                Company = request.Organization,
                Address = request.Address,
                AddressId = request.AddressId,
                Json = JsonConvert.SerializeObject(new ContactAdditional
                {
                    Profile = request.Profile,
                    PostIndex = request.PostIndex,
                    Country = request.Country,
                    AdditionalPhoneNumber = request.AdditionalPhoneNumber,
                    Gender = request.Gender,
                    Position = request.Position,
                    AdditionalEmail = request.AdditionalEmail
                })
            };
            // An empty full name makes the user's Name fall back to the login.
            var fullName = contact.GetFullName();

            // For status, IsBlocked wins as Blocked, a default UserStatus gives Active, and
            // otherwise the given status is kept. With no password, the hash is an empty string.
            // Item2 of the result is the saved user.
            var user = _userService.SaveUsersByAdmin(new User
            {
                CustomerId = customerId,
                Login = login,
                Email = request.Email,
                Name = string.IsNullOrEmpty(fullName) ? login : fullName,
                Type = request.UserType,
                Gender = request.Gender,
                Status = request.IsBlocked ? UserStatus.Blocked : request.UserStatus == default ? UserStatus.Active : request.UserStatus,
                PasswordHash = string.IsNullOrEmpty(request.Password) ? string.Empty : _passwordService.GetHash(request.Password, externalId),
                Contact = contact
            }).Item2;

            // Joins every IntraNetUsers role of the final customerId, then resets the user's role
            // cache.
            _roleRepository.AddUserRole(user.Id, _roleService.Get(customerId, RoleType.IntraNetUsers).Select(x => x.Id));
            _roleService.ResetUserCache(user.Id);
            if (request.QuotaId.HasValue)
                _userQuotasRepository.SetUserQuota(request.QuotaId.Value, user.Id);

            // Only an unconfirmed request with an e-mail starts the e-mail change. SkipCheckExists
            // is set because GetByEmail already checked the e-mail above, and the server name
            // falls back to the ApiUrl setting.
            if (!request.IsConfirmed && !string.IsNullOrEmpty(request.Email))
            {
                _userManager.ChangeEmail(new ChangeEmailEntity
                {
                    UserId = user.Id,
                    NewEmail = request.Email,
                    UrlServerName = request.UrlServerName ?? _messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault),
                    Type = (int)user.Type,
                    SkipCheckExists = true
                });
            }

            // Maps the user together with his confirm-request record and his customer, both read
            // back by id.
            return user.MapShort(_confirmRequestsRepository.Get(user.Id), _customerRepository.Get(customerId));
        }

        /// <summary>
        /// In the hosted (saas) mode a customer adds users while they are fewer than the active
        /// users of its paid quota; without a quota it adds none. Installed, the count is free.
        /// </summary>
        public bool IsCanAddUser(int customerId)
        {
            // Outside hosted mode the user count is never limited.
            if (!_messageSettingsService.IsSaas())
                return true;

            var quota = _tenantQuotaRepository.GetByTenantId(customerId);
            var users = _customerRepository.UsersCount(new List<int> { customerId }).FirstOrDefault()?.Count ?? 0;
            // No quota means no new users. With ActiveUsers 10, a customer with 9 users may add
            // one, and with 10 may not. A missing count is taken as 0.
            return quota != null && users < quota.ActiveUsers;
        }
    }
}
