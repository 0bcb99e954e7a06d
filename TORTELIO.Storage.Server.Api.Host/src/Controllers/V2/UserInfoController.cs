/*
 * Serves an administration view of a single user. The GET endpoint assembles a full profile:
 * contact details, customer, avatar, positions, roles, active sessions, storage quota and linked
 * emails. The POST endpoint writes an edited copy of the same model back. Both endpoints load the
 * user by id and check administration access through the user service before doing anything else.
 * An update goes through the chat user manager first; only if that succeeds do the admin-only
 * changes, the linked-email sync and the published UpdateProfileMessage follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.V2.UserInfo;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Profiles;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CatalogValue = TORTELIO.Storage.Server.Services.Impl.Profiles.CatalogValue;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    [Authorize]
    [Route("api/v2/[controller]")]
    public class UserInfoController : BaseControllerV2
    {
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Used here only for the last-login lookup in FillAdditionalInfo, while active sessions
        /// are read through _accessTokenRepository.
        /// </summary>
        private readonly IAccessTokenRepository _tokenRepository;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IAvatarManager _avatarManager;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IRoleService _roleService;
        /// <summary>
        /// Injected as ISingleRmqBus and used only to publish UpdateProfileMessage at the end of a
        /// successful update.
        /// </summary>
        private readonly IBusManager _bus;
        private readonly IChatUserManager _userManager;
        private readonly ICustomersService _customersService;
        private readonly IUserPositionsService _userPositionsService;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IEmailService _emailService;
        private readonly IUserService _userService;
        private readonly IEmailNotifyService _emailNotifyService;


        public UserInfoController(IUserRepository userRepository, IAccessTokenRepository tokenRepository,
            IAccessTokenRepository accessTokenRepository, IAvatarManager avatarManager, 
            IMessageSettingsService messageSettingsService, IRoleService roleService, ISingleRmqBus bus, 
            IChatUserManager userManager, IUserPositionsService userPositionsService,
            IUserQuotasRepository userQuotasRepository, IUserQuotaService userQuotaService,
            ICustomersService customersService, IEmailService emailService, IUserService userService,
            IEmailNotifyService emailNotifyService)
        {
            _userRepository = userRepository;
            _tokenRepository = tokenRepository;
            _accessTokenRepository = accessTokenRepository;
            _avatarManager = avatarManager;
            _messageSettingsService = messageSettingsService;
            _roleService = roleService;
            _bus = bus;
            _userManager = userManager;
            _userPositionsService = userPositionsService;
            _userQuotasRepository = userQuotasRepository;
            _userQuotaService = userQuotaService;
            _customersService = customersService;
            _emailService = emailService;
            _userService = userService;
            _emailNotifyService = emailNotifyService;
        }

        /// <summary>
        /// Returns BadRequest for a missing or deleted user and raises ApiException when the caller
        /// lacks administration access over that user; otherwise fills FullUserInfoModel section by
        /// section.
        /// </summary>
        [HttpGet]
        [Route("Common")]
        public IActionResult Get([FromQuery]long userId)
        {
            var user = _userRepository.Get(userId);
            if (user is null || user.Status == UserStatus.Deleted)
            {
                return BadRequest("User not found");
            }

            if (!_userService.CanAccess(user, CurrentUser, AccessType.Administration))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.NoRights);
            }

            var result = new FullUserInfoModel();

            var contact = user.Contact;

            var roles = _roleService.GetByUser(user);

            ContactAdditional? contactAdditional = null;

            // Contact.Json carries optional extra fields; when it is empty, contactAdditional
            // stays null and the helpers fall back to defaults such as an empty internet address.
            if (!string.IsNullOrEmpty(user.Contact.Json))
            {
                contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);
            }
            
            result.UserId = user.Id;
            result.GeneralInformation = FillGeneralInfo(user, contact, contactAdditional);

            result.AdditionalInformation = FillAdditionalInfo(userId, user, contact, contactAdditional);

            // Because of the null-conditional, ActiveConnections stays null rather than becoming
            // an empty list when the repository returns null.
            result.ActiveConnections = _accessTokenRepository.GetActiveTokens(userId)?.Select(x => new ConnectionModel
            {
                Id = x.Id,
                SystemName = x.SystemName,
                Ip = x.Ip,
                Date = x.Timestamp
            }).ToList();

            var metrics = _userQuotaService.GetUserMetrics(userId, user.CustomerId);

            // Computed once and written to both FillProcentage and FillPercentage, so the two
            // spellings always carry the same value.
            var percentage = metrics.UsedPercentage();
            result.DataStorageQuota = new StorageQuotaModel()
            {
                Id = metrics.Quota?.Id ?? 0,
                QuotaName = metrics.Quota?.Name ?? string.Empty,
                QuotaSize = metrics.Quota?.Size ?? 0,
                UsingQuotaSize = metrics.Metrics.UsedMemory,
                FillProcentage = percentage,
                FillPercentage = percentage,
            };

            var emails = _emailService.GetUserEmails(user);
            result.LinkedEmails = emails.Select(x => x.MapUserEmailShortInfo()).ToList();

            return Ok(result);
        }

        /// <summary>
        /// Unlike Get, this endpoint does not reject a user whose status is Deleted; only a missing
        /// user gives BadRequest.
        /// </summary>
        [HttpPost]
        [Route("Update")]
        public IActionResult Update([FromBody]FullUserInfoModel request)
        {
            var user = _userRepository.Get(request.UserId);

            if (user is null)
            {
                return BadRequest("User not found");
            }
            
            if (!_userService.CanAccess(user, CurrentUser, AccessType.Administration))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.NoRights);
            }
            
            // A blank email skips validation. A non-empty email that ParseEmail reduces to null or
            // empty aborts the request with an exception before anything is written.
            if (!string.IsNullOrEmpty(request.GeneralInformation.Email))
            {
                var email = request.GeneralInformation?.Email?.ParseEmail();
                
                if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(request.GeneralInformation.Email))
                {
                    throw new Exception("Email not valid");
                }
            }

            // UpdateUserInfo returns false only when the user manager rejects the profile update,
            // which becomes a plain BadRequest.
            if (!UpdateUserInfo(request, user))
            {
                return BadRequest();
            }

            return Ok();
        }

        /// <summary>
        /// Updates run in a fixed order: the profile first, then admin-only roles, quota and
        /// positions, then the linked-email sync, then the bus message. A failed profile update
        /// stops the method before any of the later writes.
        /// </summary>
        private bool UpdateUserInfo(FullUserInfoModel request, User user)
        {
            var u = user;
            var profile = MapUpdateProfile(request);

            var updateData = new UpdateProfileData
                {
                    NewProfile = profile,
                    User = u,
                    UrlServerName = GetServerUrl(),
                    IsCheckPassword = true
                };

            // MapUpdateProfile already copied the requested status; for non-admins it is
            // overwritten with the stored status, so only an admin can change it.
            if (CurrentUser.IsAdmin())
            {
                updateData.NewProfile.Status = request.GeneralInformation.Status;
            }
            else
            {
                updateData.NewProfile.Status = u.Status;
            }

            // A false result returns at once, so roles, quota, positions, emails and the bus
            // message are left untouched.
            var result = _userManager.UpdateProfile(updateData);

            if (!result)
            {
                return false;
            }

            if (CurrentUser.IsAdmin())
            {
                // Roles are replaced with the ids sent in the request, and the quota is set to
                // request.DataStorageQuota.Id on every admin update.
                _roleService.UpdateRoles(request.GeneralInformation.Roles.Select(x => x.Id), u, CurrentUser);

                _userQuotasRepository.SetUserQuota(request.DataStorageQuota.Id, request.UserId);

                // Positions are written only when the list has items; an empty list leaves the
                // stored positions as they are rather than clearing them.
                if (request.GeneralInformation.Positions.FastAny())
                {
                    _userPositionsService.UpdatePositions(
                        request.GeneralInformation.Positions.Select(x => new UserPositionItem()
                        {
                            Id = x.Id,
                            UserId = request.UserId,
                            ParentUserId = x.ParentUserId,
                            Position = x.Position,
                        }),
                        request.UserId);
                }
            }

            // Only the first stored email and the first requested email are compared. If the
            // stored one exists and the request has none, the stored one is deleted; for example,
            // stored id 5 with an empty LinkedEmails list calls DeleteUserEmail(5). A requested
            // email with Id 0 is saved as a new one. Any other combination changes nothing.
            var userEmail = _emailService.GetUserEmails(user).FirstOrDefault();
            var lastEmail = request.LinkedEmails.FirstOrDefault();
            if (userEmail is not null && lastEmail is null)
            {
                _emailService.DeleteUserEmail(userEmail.Id, CurrentUser);
            }
            else if (lastEmail is not null && lastEmail.Id == 0)
            {
                // The UserId is also written back onto the incoming request item, not only onto
                // the new UserEmail.
                lastEmail.UserId = request.UserId;
                
                // Only the email server id is carried over; the rest of EmailServer is left at its
                // defaults.
                var email = new UserEmail
                {
                    Email = lastEmail.Email,
                    Password = lastEmail.Password,
                    UserId = request.UserId,
                    EmailServer = new EmailServer
                    {
                        Id = lastEmail.EmailServer.Id
                    }
                };

                _emailService.SaveExists(email, CurrentUser);
            }
            
            // Published only after all writes. It carries the same profile object, so it holds the
            // status as adjusted above.
            _bus.Publish(new UpdateProfileMessage
            {
                NewProfile = profile,
                User = u
            });
            return true;
        }

        /// <summary>
        /// Mirrors the read side in reverse. MobilePhone becomes PhoneNumber, the additional
        /// PhoneNumber becomes AdditionalPhoneNumber, and InternetAddress becomes Profile.
        /// FullAddress is split into its Id and its Name (Address). A missing gender becomes 0
        /// before the enum cast, and Customer.Id is narrowed to int?.
        /// </summary>
        private UpdateProfileRequest MapUpdateProfile(FullUserInfoModel user)
        {
            var request = new UpdateProfileRequest
            {
                FirstName = user?.GeneralInformation?.FirstName,
                Surname = user?.GeneralInformation?.Surname,
                MiddleName = user?.GeneralInformation?.MiddleName,
                Email = user?.GeneralInformation?.Email,
                BirthDate = user?.AdditionalInformation?.BirthDate,
                FullAddress = user.AdditionalInformation?.FullAddress?.Id,
                Profile = user?.AdditionalInformation?.InternetAddress,
                PhoneNumber = user?.GeneralInformation?.MobilePhone,
                AdditionalPhoneNumber = user?.AdditionalInformation?.PhoneNumber,
                Gender = (Gender)(user?.AdditionalInformation?.Gender ?? 0),
                PostIndex = user?.AdditionalInformation?.PostIndex,
                Country = user?.AdditionalInformation?.Country,
                Login = user?.GeneralInformation?.Login,
                Status = user.GeneralInformation.Status,
                CustomerId = (int?)user.GeneralInformation?.Customer?.Id,
                Address = user.AdditionalInformation?.FullAddress?.Name
            };
            return request;
        }

        /// <summary>
        /// FullAddress is always returned with Id 0 and the contact's address text, or an empty
        /// string when there is none. The phone, internet address, post index and country fields
        /// are set only when extra JSON data exists.
        /// </summary>
        private UserAdditionalInfoModel FillAdditionalInfo(long userId, User user, Contact contact,
            ContactAdditional? contactAdditional)
        {
            var userAdditionInfo = new UserAdditionalInfoModel
            {
                BirthDate = contact.BirthDate,
                DateOfCreate = user.DateOfCreate,
                LastVisit = _tokenRepository.GetLastUserLogin(userId),
                Gender = (int)user.Gender,
                FullAddress = new ItemModel
                {
                    Id = 0,
                    Name = !string.IsNullOrEmpty(contact.Address) ? contact.Address : ""
                }
            };
            
            if (contactAdditional != null)
            {
                // The values are read from a fresh parse of user.Contact.Json instead of the
                // contactAdditional argument; that argument only decides whether this block runs.
                var fromBase = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);

                userAdditionInfo.PhoneNumber = fromBase.AdditionalPhoneNumber;
                userAdditionInfo.InternetAddress = fromBase.Profile;
                userAdditionInfo.PostIndex = fromBase.PostIndex;
                userAdditionInfo.Country = fromBase.Country;
            }

            return userAdditionInfo;
        }

        /// <summary>
        /// Builds the general section from the contact and the user status. It then adds customer,
        /// avatar, positions, roles, the reset-password link and, for guest users, an LDAP
        /// identifier, each from its own service.
        /// </summary>
        private UserGeneralInformationModel FillGeneralInfo(User user, Contact contact, ContactAdditional? contactAdditional)
        {
            var generalInformation = new UserGeneralInformationModel
            {
                FirstName = contact.FirstName,
                Surname = contact.Surname,
                MiddleName = contact.MiddleName,
                Email = contact.Email,
                IsConfirmed = contact.IsConfirmed,
                Login = contact.Login,
                MobilePhone = contact.PhoneNumber,
                Status = user.Status,
                InternetAddress = contactAdditional?.Profile ?? ""
            };

            var customer = _customersService.Get(user.CustomerId);

            // Customer stays null when the customers service finds no match for the user's
            // CustomerId.
            if (customer is not null)
            {
                generalInformation.Customer = new CatalogValue
                {
                    Id = customer.Id,
                    Name = customer.Title
                };
            }

            // An avatar URL is set only when the user is flagged HasAvatar and the avatar manager
            // returns info for that id. The URL itself is built from the user id and the server
            // URL, not from the returned info.
            if (user.HasAvatar)
            {
                var avatar = _avatarManager.GetAvatarsInfo(new long[]{user.Id}).FirstOrDefault();
                if (avatar is not null)
                {
                    generalInformation.Avatar = UrlsHelper.GetAvatarUrl(user.Id, GetServerUrl());
                }
            }
            
            var additionalPositions = _userPositionsService.GetPositions(new long[]{user.Id});

            // Position lists from every returned entry are flattened into one list. When nothing
            // comes back, an empty list is returned rather than null.
            generalInformation.Positions = additionalPositions.FastAny()
                ? additionalPositions.SelectMany(x => x.Value).Select(x => new PositionInfoModel
            {
                Id = x.Id,
                ParentUserId = x.ParentUserId,
                Position = x.Position,
                ParentUserName = x.ParentUserIdName
            }).ToList()
                : new List<PositionInfoModel>(0);
                

            var roles = _roleService.GetByUser(user);

            // Roles are reduced to id/name pairs; no roles gives an empty list rather than null.
            generalInformation.Roles = roles.FastAny() ? roles.Select(
                x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList() : new List<CatalogValue>(0);

            generalInformation.ResetPasswordUrl = _emailNotifyService.GetResetPasswordByUserLink(user);
            
            // For BackStorageGuestUser accounts the login doubles as LdapIdentifier; for other
            // user types the field is left unset.
            if (user.Type == UserType.BackStorageGuestUser)
            {
                generalInformation.LdapIdentifier = contact.Login;
            }

            return generalInformation;
        }
        
        /// <summary>
        /// Prefers the configured site URL setting and falls back to the host and port of the
        /// current request, so it needs an active HTTP request.
        /// </summary>
        private string GetServerUrl()
        {
            return _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent());
        }
    }
}
