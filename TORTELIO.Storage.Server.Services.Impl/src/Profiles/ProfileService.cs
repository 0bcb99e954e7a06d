/*
 * Builds one page of the profile user list, limited to the companies the caller may see.
 * GetProfileUsersResponse first checks access and caps the page size. MapFilters then turns the
 * request's filter conditions into a ProfileUserConditions object, and the customer ids in it are
 * narrowed to the caller's accessible customers. The profile users repository is asked first for
 * the total count and then for the page rows. Each row goes through MapUser, which adds the
 * customer, address path, positions, quota and the city from the stored JSON, and an avatar URL is
 * added afterwards when the user has a photo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.RabbitMq.Core.Export.Model.Command;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Exceptions;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Dal.Profile.Entities;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.Address;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Common;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Users;


namespace TORTELIO.Storage.Server.Services.Impl.Profiles
{
    public sealed class ProfileService : IProfileService
    {
        private readonly IAvatarManager _avatarManager;
        private readonly IRabbitMqService _rabbitMqService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IPersistFileStorageService _persistFileStorageService;
        private readonly IChatUserManager _userManager;
        private readonly IProfileFiltersRepository _profileFiltersRepository;
        private readonly IProfileUsersRepository _profileUsersRepository;
        private readonly IUserRepository _userRepository;
        private readonly IRoleService _roleService;
        private readonly ITaskRepository _taskRepository;
        private readonly IBusManager _bus;
        private readonly IFileRepository _fileRepository;
        private readonly ILogger _logger;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserPositionsService _userPositionsService;
        private readonly IAddressService _addressService;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly ICustomersService _customersService;
        private readonly IRegistrationService _registrationService;
        private readonly IEmailService _emailService;
        /// <summary>
        /// Read once from the security settings when the service is built, so a later settings
        /// change does not reach an existing instance.
        /// </summary>
        private readonly bool _canLikeSearch;


        /// <summary>
        /// Only stores its dependencies. The bus comes in as ISingleRmqBus and is held as
        /// IBusManager, and the logger takes the concrete runtime type as its category.
        /// </summary>
        public ProfileService
        (
            IChatUserManager userManager,
            IRabbitMqService rabbitMqService,
            IMessageSettingsService messageSettingsService,
            IPersistFileStorageService persistFileStorageService,
            IAvatarManager avatarManager,
            IProfileFiltersRepository profileFiltersRepository,
            IProfileUsersRepository profileUsersRepository,
            IUserRepository userRepository,
            IRoleService roleService,
            ITaskRepository taskRepository,
            ISingleRmqBus bus,
            IFileRepository fileRepository,
            ILoggerFactory loggerFactory,
            IRoleRepository roleRepository,
            IUserPositionsService userPositionsService,
            IAddressService addressService,
            ICustomersService customersService,
            ISecuritySettings securitySettings,
            IUserQuotasRepository userQuotasRepository, IRegistrationService registrationService, IEmailService emailService)
        {
            _avatarManager = avatarManager;
            _rabbitMqService = rabbitMqService;
            _messageSettingsService = messageSettingsService;
            _persistFileStorageService = persistFileStorageService;
            _userManager = userManager;
            _profileFiltersRepository = profileFiltersRepository;
            _profileUsersRepository = profileUsersRepository;
            _userRepository = userRepository;
            _roleService = roleService;
            _taskRepository = taskRepository;
            _bus = bus;
            _fileRepository = fileRepository;
            _logger = loggerFactory.CreateLogger(GetType());
            _roleRepository = roleRepository;
            _userPositionsService = userPositionsService;
            _addressService = addressService;
            _customersService = customersService;
            _userQuotasRepository = userQuotasRepository;
            _registrationService = registrationService;
            _emailService = emailService;
            _canLikeSearch = securitySettings.CanLikeSearch;
        }



        /// <summary>
        /// Copies each filter condition onto the repository conditions according to its type, and
        /// ignores types not listed. For most types a later condition of the same type overwrites
        /// the earlier one. The plain cases copy NumValues or a range as is, so a condition without
        /// values leaves the target null rather than an empty list.
        /// </summary>
        private void MapFilters(GetProfileUsersRequest request, ProfileUserConditions usersRequest)
        {
            foreach (var filterCondition in request.FilterConditions)
            {
                switch (filterCondition.Type)
                {
                    case FilterType.Role:
                    {
                        // Roles is reset to an empty list even when the condition has no values,
                        // while RoleCustomerIds is only assigned when values are present.
                        usersRequest.Roles = new List<long>();
                        
                        if (filterCondition.NumValues.FastAny())
                        {
                            var customerIds = new List<int>();
                            
                            foreach (var roleId in filterCondition.NumValues)
                            {
                                // Each id costs one role service call. A customer-type role bound
                                // to a company is turned into that company's id instead of being
                                // matched as a role. For example, ids [5, 7], where 5 is a
                                // customer role of company 3 and 7 is not, give Roles [7] and
                                // RoleCustomerIds [3].
                                var role = _roleService.GetRole(roleId);

                                if (role.Type == RoleType.Customer && role.CustomerId != null)
                                {
                                    customerIds.Add(role.CustomerId.Value);
                                }
                                else
                                    usersRequest.Roles.Add(roleId);
                            }

                            // Distinct is deferred, so duplicates are dropped when the sequence is
                            // enumerated later, not at this point.
                            usersRequest.RoleCustomerIds = customerIds.Distinct();
                        }

                        break;
                    }
                    case FilterType.UserStatus:
                        usersRequest.UserStatuses = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.Customer:
                        // Customer ids arrive as longs and are narrowed to int by a plain cast
                        // before being intersected with the caller's customers.
                        usersRequest.CustomerIds = filterCondition?.NumValues
                            ?.Select(x => (int)x).ToList();
                        break;
                    case FilterType.Position:
                        usersRequest.PositionIds = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.Supervisor:
                        usersRequest.SupervisorIds = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.RoleType:
                        usersRequest.RoleTypes = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.UserType:
                        usersRequest.UserTypes = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.Gender:
                        usersRequest.Genders = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.EmailActivation:
                        usersRequest.EmailActivation = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.Address:
                        usersRequest.AddressIds = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.Birthdate:
                        // Range ends are copied separately, so either bound can be null on its
                        // own.
                        usersRequest.BirtdateFrom = filterCondition?.DateRange?.From;
                        usersRequest.BirtdateTo = filterCondition?.DateRange?.To;
                        break;
                    case FilterType.DateOfCreate:
                        usersRequest.DateOfCreateFrom = filterCondition?.DateRange?.From;
                        usersRequest.DateOfCreateTo = filterCondition?.DateRange?.To;
                        break;
                    case FilterType.LastVisitDate:
                        usersRequest.LastVisitDateFrom = filterCondition?.DateRange?.From;
                        usersRequest.LastVisitDateTo = filterCondition?.DateRange?.To;
                        break;
                    case FilterType.Quota:
                        usersRequest.QuotaIds = filterCondition?.NumValues?.ToList();
                        break;
                    case FilterType.UsingQuotaSize:
                        usersRequest.UsingQuotaSizeFrom = filterCondition?.NumRange?.From;
                        usersRequest.UsingQuotaSizeTo = filterCondition?.NumRange?.To;
                        break;
                }
            }
        }

        /// <summary>
        /// Throws Forbidden when the caller lacks access. It returns an empty page with TotalCount
        /// 0 when the caller has no accessible customer and is not a super admin. Otherwise
        /// TotalCount is the full match count and Users holds at most Count rows.
        /// </summary>
        public ProfileUsersResponse GetProfileUsersResponse(GetProfileUsersRequest request, User currentUser)
        {
            // The access check runs before any query, so a refused caller causes no repository
            // work.
            if (!_customersService.HasAccessUserGet(currentUser))
                throw new ApiException(TORTELIO.Storage.Server.Common.Consts.ApiStatusCode.Forbidden, string.Format("User does not have rights to {0}", currentUser?.Id));

            // The request object itself is changed, so a caller asking for 500 gets 200 both in
            // the query and echoed in the response Count.
            if (request.Count > 200)
                request.Count = 200;

            var response = new ProfileUsersResponse { Offset = request.Offset, Count = request.Count, Users = new List<ProfileUser>(0) };

            // Ids of the companies the caller's roles grant access to. This list drives both the
            // early return below and the customer restriction further down.
            var customers = _customersService.SuccessCustomers(currentUser.Roles).ToList();
            //Если пользователь не суперадмин и не имеет прав посмотреть ни одну карточку, то возвращаем пустой список
            if (!customers.FastAny() && !currentUser.IsSuperAdmin())
                return response;

            var usersRequest = new ProfileUserConditions
            {
                CustomerId = currentUser.CustomerId,
                Count = request.Count,
                Offset = request.Offset,
                SortOrder = request.SortOrder,
                SortField = request.SortField,
                Query = request.Query,
                SkipIds = request.SkipIds
            };

            // Without filter conditions none of the MapFilters fields is set, so the customer
            // restriction below is the only narrowing added here.
            if (request.FilterConditions != null) MapFilters(request, usersRequest);

            // Example: the user picked companies [1, 2, 5] and may see [2, 5, 9], so the query
            // keeps [2, 5]; if nothing overlaps, the list becomes empty. A super admin with no
            // accessible customers skips both branches and keeps the requested ids, or none, as
            // they are.
            if (customers.FastAny() && usersRequest.CustomerIds.FastAny())
            {
                //Если грузятся карточки не всех компаний
                //находим пересечения выбранных пользователем компаний с теми,
                //которые доступны текущему пользователю.
                usersRequest.CustomerIds = usersRequest.CustomerIds.Where(x => customers.Contains(x)).ToList();
            }
            else if (customers.FastAny())
            {
                //В любом другом случае, мы грузим карточки только тех компаний,
                //которые доступны текущему пользователю.
                usersRequest.CustomerIds = customers;
            }


            // Counting comes first so the list query is skipped when nothing matches. TotalCount
            // keeps the full count even if the page query returns no rows.
            response.TotalCount = _profileUsersRepository.GetCount(usersRequest);

            if (response.TotalCount != 0)
            {
                var data = _profileUsersRepository.GetList(usersRequest);
                if (data.FastAny())
                {
                    //Получаем должности (несколько)
                    var userIds = data.Select(x => x.Id).ToList();
                    response.Users = new List<ProfileUser>(data.Count);

                    // Positions are fetched once for the whole page and looked up per user by id.
                    // A user with no entry gets null passed to MapUser.
                    var positions = _userPositionsService.GetPositions(userIds);

                    for (var index = 0; index < data.Count; index++)
                    {
                        var item = data[index];
                        var userPosition = positions.TryGetValue(item.Id, out var v) ? v : null;
                        var mappedUser = MapUser(item, userPosition);

                        if (item.PhotoId.HasValue)
                        {
                            // Built from the user id and the SiteUrl setting, which is read again
                            // for each user with a photo. Users without PhotoId keep Avatar null.
                            mappedUser.Avatar = UrlsHelper.GetAvatarUrl(item.Id, _messageSettingsService.Get(MessageKeys.SiteUrl));
                        }

                        response.Users.Add(mappedUser);
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Turns one repository row into the API model. It makes one customer lookup per user, plus
        /// one address path lookup when the row has an address.
        /// </summary>
        private ProfileUser MapUser(ProfileUserData data, IEnumerable<UserPositionItem> userPositions)
        {
            var customer = _customersService.Get(data.CustomerId);
            CatalogValue customerValue = null;
            if (customer != null)
            {
                customerValue = new CatalogValue
                {
                    Id = customer.Id,
                    Name = customer.Title
                };
            } 

            // Address ids of zero or below count as absent, and a missing path name ends up as an
            // empty string in the result.
            var address = (data.AddressId.HasValue && data.AddressId.Value > 0)
                ? _addressService.GetFullPath(data.AddressId.Value)?.Name
                : null;

            // UserStatus and Status both take data.Status. A null role list gives empty RoleTypes
            // and Roles lists, and RoleTypes drops repeats, so two roles of the same type give one
            // entry.
            var user = new ProfileUser
            {
                Id = data.Id,
                Name = data.FullName,
                FirstName = data.FirstName,
                Surname = data.Surname,
                MiddleName = data.MiddleName,
                Email = data.Email,
                BirthDate = data.BirthDate,
                RoleTypes = data.Roles?.Select(x => x.Type).Distinct().ToList() ?? new List<RoleType>(0),
                Roles = data.Roles?.Select(X => new CatalogValue{Id = X.Id, Name = X.Name}).ToList() ?? new List<CatalogValue>(0),
                UserStatus = data.Status,
                Status = data.Status,
                Address = address ?? "",
                DateOfCreate = data.DateOfCreate,
                LastVisitDate = data.LastVisitDate,
                Customer = customerValue,
                Login = data.Login,
                IsConfirmed = data.IsConfirmed,
                PhoneNumber = data.PhoneNumber
            };

            // Positions stays null when the user has none, rather than becoming an empty list.
            if (userPositions.FastAny())
            {
                user.Positions = userPositions.Select(x => new PositionInfoModel
                {
                    Id = x.Id,
                    Position = x.Position,
                    ParentUserId = x.ParentUserId,
                    ParentUserName = x.ParentUserIdName
                }).ToList();
            }

            // A quota is reported only when a size is set, and a missing used amount counts as 0.
            if (data.QuotaSize.HasValue)
            {
                user.DataStorageQuota = new StorageQuotaModel
                {
                    QuotaName = data.QuotaName,
                    QuotaSize = data.QuotaSize.Value,
                    UsingQuotaSize = data.UsedMemory.GetValueOrDefault()
                };
            }

            if (!string.IsNullOrEmpty(data.Json))
            {
                // Only the city is taken from the stored JSON. Malformed JSON throws out of
                // Newtonsoft, and a JSON null yields a null object that the check below skips.
                var additionalInfo = JsonConvert.DeserializeObject<ContactAdditional>(data.Json);
                if (additionalInfo?.City != null)
                {
                    user.City = new CatalogValue
                    {
                        Id = additionalInfo.City.Id,
                        Name = additionalInfo.City.Name
                    };
                }
            }

            return user;
        }
    }
}
