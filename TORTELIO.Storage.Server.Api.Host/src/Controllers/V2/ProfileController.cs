/*
 * Serves the v2 profile API: avatar upload, removal and download, admin creation of users, profile
 * updates, asynchronous safe deletion of users with status polling, and filter catalogs for user
 * lists. The calling user comes from CurrentUser on the base controller. Access to other users is
 * decided by the customers service or admin checks, and most refusals are status 406. Slow work is
 * handed off: avatar storage and user deletion save a UserTask and publish a message through the
 * RabbitMQ service or the bus, and clients poll by task id. UploadAvatar and AddProfile both pass
 * image bytes through UploadAvatarInternal, which validates and stores them before queuing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Common;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Api.Host.Models.V2.Profile;
using TORTELIO.Storage.Server.Api.Host.Models.V2.UserInfo;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Profiles;
using TORTELIO.Storage.Server.Services.Impl.Users;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using Microsoft.Extensions.Logging;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;
using CatalogValue = TORTELIO.Storage.Server.Services.Impl.Profiles.CatalogValue;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// Every action resolves under api/v2/Profile/ followed by the action's own Route value.
    /// </summary>
    [Route ("api/v2/[controller]")]
    public class ProfileController : BaseControllerV2
    {
        readonly IAvatarManager _avatarManager;
        readonly IProfileService _profileService;
        readonly IUserService _userService;
        readonly IRabbitMqService _rabbitMqService;
        readonly IMessageSettingsService _messageSettingsService;
        readonly IPersistFileStorageService _persistFileStorageService;
        readonly IChatUserManager _userManager;
        readonly IRoleService _roleService;
        readonly ITaskRepository _taskRepository;
        /// <summary>
        /// Holds the injected ISingleRmqBus, used for delete-user messages, while avatar and
        /// profile messages go through _rabbitMqService.
        /// </summary>
        readonly IBusManager _bus;
        readonly IFileRepository _fileRepository;
        readonly Microsoft.Extensions.Logging.ILogger _logger;
        readonly IUserPositionsService _userPositionsService;
        readonly IUserFiltersService _userFiltersService;
        readonly IUserQuotasRepository _userQuotasRepository;
        readonly ICustomersService _customersService;
        readonly IRegistrationService _registrationService;
        readonly IEmailService _emailService;
        readonly IRoleFiltersService _roleFiltersService;
        readonly bool _canLikeSearch;

        /// <summary>
        /// Stores the injected services. From securitySettings only CanLikeSearch is kept, copied
        /// once here.
        /// </summary>
        public ProfileController (IChatUserManager userManager, IRabbitMqService rabbitMqService,
            IMessageSettingsService messageSettingsService, IPersistFileStorageService persistFileStorageService,
            IAvatarManager avatarManager, IProfileService profileService, IUserService userService,
            IRoleService roleService, ITaskRepository taskRepository, ISingleRmqBus bus, IFileRepository fileRepository,
            ILoggerFactory loggerFactory, IUserPositionsService userPositionsService, IUserFiltersService userFiltersService,
            ICustomersService customersService, ISecuritySettings securitySettings, IUserQuotasRepository userQuotasRepository,
            IRegistrationService registrationService, IEmailService emailService, IRoleFiltersService roleFiltersService)
        {
            _avatarManager = avatarManager;
            _profileService = profileService;
            _userService = userService;
            _rabbitMqService = rabbitMqService;
            _messageSettingsService = messageSettingsService;
            _persistFileStorageService = persistFileStorageService;
            _userManager = userManager;
            _roleService = roleService;
            _taskRepository = taskRepository;
            _bus = bus;
            _fileRepository = fileRepository;
            // The logger category is the controller's runtime type.
            _logger = loggerFactory.CreateLogger(GetType());
            _userPositionsService = userPositionsService;
            _userFiltersService = userFiltersService;
            _customersService = customersService;
            _userQuotasRepository = userQuotasRepository;
            _registrationService = registrationService;
            _emailService = emailService;
            _roleFiltersService = roleFiltersService;
            _canLikeSearch = securitySettings.CanLikeSearch;
        }

        /// <summary>
        /// Accepts an avatar either as a bound FormFile or, when binding yields none, by parsing
        /// the raw multipart body. The image goes to the user named by UserId, or to the caller in
        /// the raw multipart case.
        /// </summary>
        [HttpPost]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = 2147483647)]
        [RequestSizeLimit (737280000)]
        [DisableRequestSizeLimit]
        [Route("UploadAvatar")]
        [Authorize]
        public IActionResult UploadAvatar([FromForm]Models.V2.Profile.FileModel file)
        {
            if(file == null)
                return BadRequest("Null object");

            var fileLength = 0L;
            var memoryStream = new MemoryStream();
            var contentType = string.Empty;
            var fileName = file?.FileName;
            // This id is used only in the FormFile branch; the raw multipart branch replaces it
            // with the caller's id.
            var userId = file.UserId;

            // A bound FormFile takes precedence, and the multipart parser runs only when binding
            // produced no file. Either way the whole file is buffered in memoryStream before
            // validation.
            if (file?.FormFile == null)
            {
                var fileResult = Request.Multipart(ModelState);
                if (fileResult == null)
                    return BadRequest("Collection is empty");

                fileName = fileResult.File.Name;
                contentType = fileResult.File.MimeType;
                fileResult.Stream.CopyTo(memoryStream);
                // The length is read from the source stream after its contents have been copied
                // into memoryStream.
                fileLength = fileResult.Stream.Length;
                userId = CurrentUser.Id;
            }
            else
            {
                fileLength = file.FormFile.Length;
                file.FormFile.CopyTo(memoryStream);
                contentType = file.FormFile.ContentType;
            }

            var user = CurrentUser;

            // Checked before the target user is loaded, so a refused caller gets 406 whether or
            // not userId exists.
            if(!_customersService.HasAccess(user, userId))
                return StatusCode(406);

            // Reuses the caller's already loaded user when they target themselves, avoiding a
            // second lookup.
            var userById = user;
            if(user.Id != userId)
                userById = _userService.Get(userId, false);

            if (userById == null)
                return BadRequest("User not found");

            // A contact id is required because UploadAvatarInternal writes the avatar for both the
            // contact and the user.
            if (!userById.ContactId.HasValue)
                return BadRequest("User did not have contact information");

            var task = UploadAvatarInternal(userById.ContactId.Value, userById.Id, fileName, contentType, fileLength, memoryStream);

            // UploadAvatarInternal returns null both for a rejected image type and for an
            // exception during type detection, so both cases surface with this message.
            if (task == null)
                return BadRequest("Unknown image format");

            // The cache entry cleared is the caller's, by user.Id, and only once a task has been
            // queued.
            _userService.ResetCache(user.Id);
            return Ok(task);
        }

        /// <summary>
        /// Builds one message that targets both the contact avatar and the user avatar, checks the
        /// bytes are JPEG, PNG or BMP, stores them, records a Pending UserTask and publishes.
        /// Returns null, with nothing stored or published, when the check fails; otherwise returns
        /// the saved task.
        /// </summary>
        UserTask UploadAvatarInternal(long contactId, long userId, string fileName, string contentType, long length, Stream memoryStream)
        {
            var entities = new List<PersistAvatarEntity>();
            var profileEntity = new PersistAvatarEntity()
            {
                Id = contactId,
                Type = AvatarType.Contact
            };
            entities.Add(profileEntity);
            entities.Add(new PersistAvatarEntity () { Id = userId, Type = AvatarType.User } );
            var message = new PersistAvatarImageMessage()
            {
                Entities = entities,
                FileName =  System.Net.WebUtility.HtmlDecode(fileName),
                MimeType = contentType,
                CurrentUserId = userId,
                ContentLength = length
            };

            try
            {
                // Callers hand over the stream right after copying into it, with the position at
                // the end, so it is rewound before detection.
                memoryStream.Position = 0;
                // The type comes from GetContentType on the stream, not from the contentType the
                // client sent. Lowercasing lets IMAGE/PNG match.
                var mime = memoryStream.GetContentType().ToLowerInvariant();

                var isMimeTypeOk = false;

                // Only these three types pass; a GIF, for example, is logged and yields null.
                if (mime == "image/jpeg" || mime == "image/png" || mime == "image/bmp")
                    isMimeTypeOk = true;

                if (!isMimeTypeOk)
                {
                    _logger.LogError("Incorrect file type " + mime);
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Upload avatar error," + e.Message);
                return null;
            }

            // Rewound again so the saved content starts at the first byte, whatever detection
            // read.
            memoryStream.Position = 0;

            message.FileStorageId = _persistFileStorageService.SaveByInternalId(profileEntity.ExtId ?? "", memoryStream, (string)null);
            var stream = _persistFileStorageService.GetStream(profileEntity.ExtId ?? "", null);
            using (stream)
            {
            }

            // The task's owner is the caller (CurrentUser.Id) even when userId names another user.
            // It is saved before publishing so the message carries the persisted task.
            var task = new UserTask ()
            {
                Status = UserTaskStatus.Pending,
                UserId = CurrentUser.Id,
                Type = UserTaskType.PersistAvatar
            };

            _taskRepository.Save (task);
            message.UserTask = task;

            // When the task is returned it is still Pending; its status tracks the queued work.
            _rabbitMqService.Publish(message);

            return task;
        }

        /// <summary>
        /// Queues removal of the target user's avatar, plus their contact avatar when a contact
        /// exists; access rules match UploadAvatar. Ok only confirms that the message was
        /// published.
        /// </summary>
        [HttpDelete]
        [Route("DeleteAvatar")]
        [Authorize]
        public IActionResult DeleteAvatar([FromQuery]long userId)
        {
            var currentUser = CurrentUser;
            if(!_customersService.HasAccess(currentUser, userId))
                return StatusCode(406);

            var user = currentUser;
            if(currentUser.Id != userId)
                user = _userService.Get(userId, false);

            if (user == null)
                return BadRequest("User not found");

            var entities = new List<PersistAvatarEntity>();
            var updateUser = new PersistAvatarEntity()
            {
                Id = user.Id,
                Type = AvatarType.User
            };
            entities.Add(updateUser);

            if (user.ContactId.HasValue)
                entities.Add(
                    new PersistAvatarEntity()
                    {
                        Id = user.ContactId.Value,
                        Type = AvatarType.Contact
                    }
                );

            var message = new DeleteAvatarImageMessage()
            {
                Entities = entities
            };

            // Unlike UploadAvatar, the cache cleared here is the target user's, and it is cleared
            // before publishing.
            _userService.ResetCache(userId);
            _rabbitMqService.Publish(message);

            return Ok();
        }

        /// <summary>
        /// Returns the caller's contact data in the UpdateProfileRequest shape, with CustomerId
        /// taken from the user and Name from the contact's FullName. Gives 400 when the user has no
        /// contact.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route ("GetSome")]
        public IActionResult GetSome()
        {
            var contact = CurrentUser.Contact;
            if (contact == null)
            {
                return BadRequest("User did not have contact information");
            }
            UpdateProfileRequest request = new UpdateProfileRequest()
            {
                CustomerId = CurrentUser.CustomerId,
                BirthDate = contact.BirthDate,
                FirstName = contact.FirstName,
                MiddleName = contact.MiddleName,
                Surname = contact.Surname,
                Email = contact.Email,
                Name = contact.FullName
            };

            return Ok(request);
        }

        /// <summary>
        /// Admin-only creation of a user from a FullUserInfoModel: validate, map to
        /// AddAdminUserRequest, refuse a duplicate email or login, register, reload, then apply
        /// roles, quota, positions, an optional avatar and the first linked email. The request is
        /// echoed back with UserId set, and with empty role or position lists where none were sent.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route ("Add")]
        public IActionResult AddProfile([FromBody] FullUserInfoModel request)
        {
            if (request == null)
                return BadRequest();
            // The admin check comes after the null check, so a null body is 400 for every caller.
            if(!CurrentUser.IsAdmin())
                return StatusCode(406);
            if(request?.DataStorageQuota == null)
                return BadRequest("request.DataStorageQuota");
            if(request?.GeneralInformation == null)
                return BadRequest("request.GeneralInformation");
            if(request?.GeneralInformation?.Customer == null)
                return BadRequest("request.GeneralInformation.Customer");
            var addAdminUserRequest = new AddAdminUserRequest ();

            addAdminUserRequest.CustomerId =  (int)request.GeneralInformation.Customer.Id;
            addAdminUserRequest.FirstName = request?.GeneralInformation?.FirstName;
            addAdminUserRequest.Surname = request?.GeneralInformation?.Surname;
            addAdminUserRequest.MiddleName = request?.GeneralInformation?.MiddleName;
            addAdminUserRequest.Email = request?.GeneralInformation?.Email;
            addAdminUserRequest.Phone = request?.GeneralInformation?.MobilePhone;
            addAdminUserRequest.UrlServerName = GetServerUrl();

            addAdminUserRequest.BirthDate = request?.AdditionalInformation?.BirthDate;
            addAdminUserRequest.Profile = request?.AdditionalInformation?.InternetAddress;
            addAdminUserRequest.Address = request.AdditionalInformation?.FullAddress?.Name;
            // Gender falls back to 0 when the additional information or its gender is absent, then
            // is cast to the Gender enum.
            addAdminUserRequest.Gender = (Gender)(request.AdditionalInformation?.Gender ?? 0);
            addAdminUserRequest.PostIndex = request?.AdditionalInformation?.PostIndex;
            addAdminUserRequest.Country = request?.AdditionalInformation?.Country;
            addAdminUserRequest.Login = request.GeneralInformation.Login;
            addAdminUserRequest.UserType = request.GeneralInformation.UserType;
            addAdminUserRequest.UserStatus = request.GeneralInformation.Status;
            addAdminUserRequest.AdditionalPhoneNumber = request.AdditionalInformation?.PhoneNumber;
            // The login also serves as the external id.
            addAdminUserRequest.ExternalId = request.GeneralInformation.Login;

            User checkUser = null;

            // Email is checked first, and login only if no user matched the email; either match
            // refuses the creation.
            if (!string.IsNullOrEmpty(addAdminUserRequest.Email))
                checkUser = _userService.GetByEmail(addAdminUserRequest.Email);
            
            if (checkUser == null && !string.IsNullOrEmpty(addAdminUserRequest.Login))
                checkUser = _userService.Get(addAdminUserRequest.Login);

            if (checkUser != null)
                return BadRequest("Пользователь существует");
            
            var savedUser = _registrationService.AddUserByAdmin(addAdminUserRequest);
            // Reloaded by id so the steps below work on the stored user rather than on the
            // registration result.
            var user = _userService.Get(savedUser.Id, false);

            // When no roles are supplied, the echoed request gets an empty list in place of what
            // was sent.
            if (request.GeneralInformation.Roles.FastAny())
            {
                _roleService.UpdateRoles(request.GeneralInformation.Roles.Select(x => x.Id).ToList(), user, CurrentUser);
            }
            else
            {
                request.GeneralInformation.Roles = new List<CatalogValue> ();
            }

            // DataStorageQuota was checked non-null above, so its Id can be read here.
            _userQuotasRepository.SetUserQuota(request.DataStorageQuota.Id, user.Id);

            if (request.GeneralInformation.Positions.FastAny())
            {
                // Each position becomes a UserPositionItem bound to the new user's id, with
                // ParentUserId passed through as sent.
                _userPositionsService.UpdatePositions(request.GeneralInformation.Positions.Select(x =>
                                                                new UserPositionItem() {
                    Id =  x.Id,
                    Position = x.Position,
                    UserId = user.Id,
                    ParentUserId = x.ParentUserId
                }), user.Id);
            }
            else
            {
                request.GeneralInformation.Positions = new List<PositionInfoModel> ();
            }

            if (request.AvatarId.HasValue)
            {
                // Only positive ids refer to a stored file. Its bytes are read from storage and
                // run through UploadAvatarInternal, then both the file record and its stored
                // object are deleted.
                if (request.AvatarId.Value > 0)
                {
                    var file = _fileRepository.Get(request.AvatarId.Value);
                    var data = _persistFileStorageService.GetStream(file.ExternalId,
                        FileStorageConsts.R7Default);
                    _logger.LogInformation(string.Format("Upload avatar. Strem Length {0}", data.Length));

                    // The result is not checked, so the source file is deleted below even when the
                    // image type was rejected.
                    UploadAvatarInternal(user.ContactId.Value, user.Id, file.Name, file.MimeType, file.Size,
                        data);

                    _fileRepository.Delete(request.AvatarId.Value);
                    _persistFileStorageService.Delete(file.ExternalId, null);
                }
            }

            // Only the first linked email is saved; any further entries are ignored.
            var email = request.LinkedEmails?.FirstOrDefault ();
            if(email != null)
            {
                email.UserId = user.Id;

                // The email server is passed by Id alone, and a null server stays null.
                var userEmail = new UserEmail
                {
                    UserId = user.Id,
                    Email = email.Email,
                    Password = email.Password,
                    EmailServer = email.EmailServer == null ? null : new EmailServer
                    {
                        Id = email.EmailServer.Id,
                    }
                };

                _emailService.SaveExists(userEmail, CurrentUser);
            }

            request.UserId = user.Id;

            return Ok(request);
        }

        /// <summary>
        /// Updates a profile through the user manager, then its roles, then publishes an
        /// UpdateProfileMessage. Callers update themselves, or an admin names another user of the
        /// same customer by Id.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route ("Update")]
        public IActionResult UpdateProfile([FromBody]ProfileUser request)
        {
            if (request == null)
                return BadRequest();

            // A non-empty email that ParseEmail cannot read throws an exception instead of
            // returning 400.
            if (!string.IsNullOrEmpty(request.Email))
            {
                var emailAdress = request.Email.ParseEmail();
                if (string.IsNullOrEmpty(emailAdress) && !string.IsNullOrEmpty(request.Email))
                    throw new Exception ("Email not valid");
            }

            var currentUser = CurrentUser;
            var device = CurrentIdentity.Device;

            // If Id names another user and the caller is not an admin, neither branch runs and the
            // update applies to the caller's own profile.
            if(request.Id > 0 && currentUser.Id != request.Id)
            {
                if(currentUser.IsAdmin())
                {
                    // An update made on behalf of another user carries no device.
                    device = null;

                    currentUser = _userManager.Get(request.Id);
                    // CurrentUser still returns the caller while the local now holds the target,
                    // so this compares their customers; different customers give 406.
                    if(currentUser.CustomerId!= CurrentUser.CustomerId)
                        return StatusCode(406);
                }
            }

            var newProfile = MapUpdateProfile(request);

            var profileData = new UpdateProfileData()
            {
                NewProfile = newProfile,
                User = currentUser,
                Device = device,
                UrlServerName = GetServerUrl(),
                IsCheckPassword = true
            };

            if(!_userManager.UpdateProfile(profileData))
                return BadRequest();

            // A null Roles list leaves roles untouched, while an empty list is passed on to
            // UpdateRoles. The response then lists the roles the service returned, each as Id and
            // Name.
            if (request.Roles != null)
            {
                var roles = _roleService.UpdateRoles(request.Roles.Select(x => x.Id).ToList(), currentUser, CurrentUser);
                request.Roles = roles.Select(x => new CatalogValue()
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();
            }

            // Published only after the stored update has succeeded.
            _rabbitMqService.Publish (new UpdateProfileMessage () {
                NewProfile = newProfile,
                User = currentUser
            });

            return Ok(request);
        }

        /// <summary>
        /// Uses the configured ApiUrl setting, with the request's host, and its port if any, as the
        /// default.
        /// </summary>
        string GetServerUrl()
        {
            return _messageSettingsService.GetDefault (MessageKeys.ApiUrl, Request.Host.ToUriComponent());
        }

        /// <summary>
        /// Copies the editable fields. City is reduced to its Id and Roles to their ids, each null
        /// when absent.
        /// </summary>
        UpdateProfileRequest MapUpdateProfile (ProfileUser user)
        {
            UpdateProfileRequest request = new UpdateProfileRequest () {
                FirstName = user.FirstName,
                Surname = user.Surname,
                MiddleName = user.MiddleName,
                Email = user.Email,
                Position = user.Position,
                Name = user.Name,
                BirthDate = user.BirthDate,
                Roles = user?.Roles?.Select(x => x.Id).ToList()
            };

            request.CityId = user.City?.Id;
            request.Profile = user.Profile;

            return request;
        }

        /// <summary>
        /// Streams one avatar by owner id and type, with numPhoto choosing the image. When the
        /// avatar record or its stream is missing, ResetAvatar refreshes the owner's avatar state
        /// and 404 is returned.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route ("GetAvatar")]
        public IActionResult GetAvatar ([FromQuery] long id, AvatarType type = AvatarType.User, int numPhoto = 0)
        {
            var avatarData = _avatarManager.GetAvatar(id, type, numPhoto);
            var response = new HttpResponseMessage();

            if(avatarData?.Avatar == null)
            {
                ResetAvatar(id, type);

                return NotFound (string.Format ("Not found Id:{0}", id));
            }

            var stream = avatarData?.Stream;
            if(stream == null)
            {
                ResetAvatar(id, type);

                return NotFound (string.Format ("Stream not found {0}", id));
            }

            var avatar = avatarData.Avatar;
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new StreamContent (stream);
            response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse (avatar.MimeType);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue ("attachment") { FileName = avatar.FileName };

            // The file result writes and then disposes the stream, using the avatar record's
            // MimeType as the content type.
            return File(stream, avatar.MimeType);
        }


        /// <summary>
        /// Calls UpdateAvatar on the user behind a missing avatar: for Contact, the user owning
        /// that contact id; for User, the user itself but only when HasAvatar is set. Unknown ids
        /// and other types return without change.
        /// </summary>
        void ResetAvatar(long id, AvatarType type)
        {
            User user = null;

            switch (type)
            {
                case AvatarType.Contact:
                    user = _userService.GetByContactIds(new List<long> {id}).FirstOrDefault ();
                    if (user == null)
                        return;

                    _userService.UpdateAvatar(user);
                    break;

                case AvatarType.User:
                    user = _userService.Get(id, false);
                    if (user == null || !user.HasAvatar)
                        return;

                    _userService.UpdateAvatar(user);
                    break;
            }

        }

        [HttpGet]
        [Authorize]
        [Route ("ConfirmEmail")]
        public IActionResult ConfirmEmail (string code)
        {
            // The server URL is passed along with the code, and whatever ConfirmEmail returns is
            // sent back unchanged.
            return Ok (_userManager.ConfirmEmail (code, GetServerUrl ()));
        }

        [HttpPost]
        [Authorize]
        [Route ("Users")]
        public IActionResult GetUsers ([FromBody]GetProfileUsersRequest request)
        {
            if (request == null)
                return BadRequest();

            var user = CurrentUser;
            // Any ServerUrl sent by the client is overwritten.
            request.ServerUrl = GetServerUrl();
            var response = _profileService.GetProfileUsersResponse (request, user);

            return Ok(response);
        }


        /// <summary>
        /// Starts asynchronous removal of users, where each entry names a user to deactivate and
        /// users to receive their data. For Users [{5,[7]},{6,[7]}], allIds is [5,6,7]: the caller
        /// must administer every one of those users' customers, and 5 and 6 must be neither super
        /// admins nor the caller. Returns one task id per queued deletion.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("SafeDeleteUsers")]
        public IActionResult SafeDeleteUsers([FromBody]Models.V2.Profile.SafeDeleteUsersRequest request)
        {
            // Validation failures in this action throw ApiException instead of returning a result.
            if (request == null)
                throw new ApiException(ApiStatusCode.BadRequests, (int)ApiResponseStatus.EmptyParameter, ApiResponseStatus.EmptyParameter.ToString());
            // actual id for deactivate and transfer
            var allIds = request.Users.Select(x => x.UserId).ToList(); //deactivate
            allIds.AddRange(request.Users.SelectMany(x => x.TransferUserId));//transfer
            allIds = allIds.Distinct().ToList();

            var users = _userService.GetByIds(allIds, false);
            if(users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
                throw new ApiException(ApiStatusCode.Forbidden, (int)ApiResponseStatus.NoRights, ApiResponseStatus.NoRights.ToString()); //406

            //only deactivate
            var deleteIds = request.Users.Select(x => x.UserId).ToList();
            // users for deactivation
            var deleteUsers = users.Where(x => deleteIds.Contains(x.Id)).ToList();
            if(deleteUsers.Any(x => x.IsSuperAdmin()))
                throw new ApiException(ApiStatusCode.Forbidden, (int)ApiResponseStatus.DeleteSuperVisor, ApiResponseStatus.NoRights.ToString()); //406
            if(deleteUsers.Any(x => x.Id == CurrentUser.Id))
                throw new ApiException(ApiStatusCode.Forbidden, (int)ApiResponseStatus.DeleteYourself, ApiResponseStatus.NoRights.ToString()); //406

            var tasks = new List<long>();
            if (request.Users.FastAny())
            {
                foreach (var user in request.Users)
                {
                    // Entries failing HasAccessUserDelete are skipped silently and get no task id,
                    // so TaskIds can be shorter than Users.
                    if (_customersService.HasAccessUserDelete(CurrentUser, user.UserId))
                    {
                        // Each deletion gets its own UserTask, saved first so its Id can be
                        // returned and sent with the message.
                        var task = _taskRepository.Save(new UserTask {UserId = user.UserId});
                        tasks.Add(task.Id);
                        _bus.Publish(new DeleteMoveDirectoryMessage()
                        {
                            Task = task,
                            DeleteUserId = user.UserId,
                            TransferUserId = user.TransferUserId.FastAny() ? user.TransferUserId.First() : (long?)null,
                            UserId = CurrentUser.Id,
                            Context = Request.GetApiContext()
                        });
                    }
                }
            }
            
            return Ok(new Models.V2.Profile.SafeDeleteUsersResponse { TaskIds = tasks });
        }

        /// <summary>
        /// Admin-only polling that returns one status per task id, in request order, together with
        /// the task's user id. When TaskIds has no entries, Results is empty.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("SafeDeleteUsersStatus")]
        public IActionResult SafeDeleteUsersStatus([FromBody]Models.V2.Profile.SafeDeleteUsersResponse request)
        {
            if (request == null)
                return BadRequest();

            if (!CurrentUser.IsAdmin())
                return StatusCode(406);

            var statuses = new List<DeleteStatus>();
            if (request.TaskIds.FastAny())
            {
                foreach (var taskId in request.TaskIds)
                {
                    var task = _taskRepository.Get(taskId);
                    statuses.Add(new DeleteStatus {Status = MapSafeDeleteUsersStatus(task.Status), UserId = task.UserId});
                }
            }
            
            return Ok(
                new Models.V2.Profile.SafeDeleteUsersStatusResponse
                {
                    Results = statuses
                });
        }

        /// <summary>
        /// Returns one page of one filter catalog, chosen by request.Type, to admins, passing
        /// Count, Offset and Query to the paged kinds. Super admins pass an empty customer list;
        /// others pass the customers SuccessCustomers yields for their roles.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("Filters")]
        public IActionResult GetFilters([FromBody]FilterRequetCondition request)
        {
            if (request == null)
                return BadRequest();

            var user = CurrentUser;
            if(!user.IsAdmin())
                return StatusCode(406);
            var response = new ProfileFiltersResponse();
            var customerIds = user.IsSuperAdmin() ? new List<int> () : _customersService.SuccessCustomers(user.Roles).Select(x => x).ToList();
            switch (request.Type)
            {
                case FilterType.Role:
                    response.FilterItems = _userFiltersService.GetRolesFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    response.TotalCount = _userFiltersService.GetRolesFilterCount(customerIds, request.Query);
                    break;
                case FilterType.Status:
                    response.FilterItems = _userFiltersService.GetUserStatusFilter(customerIds).ToList();
                    response.TotalCount = 2; //locked - unlocked
                    break;
                case FilterType.Customer:
                    response.FilterItems = _userFiltersService.GetCustomerFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    response.TotalCount = _userFiltersService.GetCustomerFilterCount(customerIds, request.Query);
                    break;
                case FilterType.Position:
                    response.FilterItems = _userFiltersService.GetPositionFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    response.TotalCount = _userFiltersService.GetPositionFilterCount(customerIds, request.Query);
                    break;
                case FilterType.Supervisor:
                    response.FilterItems = _userFiltersService.GetSupervisorFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    response.TotalCount = _userFiltersService.GetSupervisorFilterCount(customerIds, request.Query);
                    break;
                // RoleType, LocalUserType and Email ignore paging and set no TotalCount. A type
                // with no case here, such as Gender, returns an empty response.
                case FilterType.RoleType:
                    response.FilterItems = _roleFiltersService.GetRoleTypeFilter(customerIds, true).ToList();
                    break;
                case FilterType.LocalUserType:
                    response.FilterItems = _userFiltersService.GetUserTypeFilter(customerIds).ToList();
                    break;
                case FilterType.Email:
                    response.FilterItems = _userFiltersService.GetEmailStatusFilter(customerIds).ToList();
                    break;
                case FilterType.Quota:
                    response.FilterItems = _userFiltersService.GetQuotaFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    // The Quota count takes the query first and the customer ids second, the
                    // reverse of the other count calls.
                    response.TotalCount = _userFiltersService.GetQuotaFilterCount(request.Query, customerIds);
                    break;

            }
            return Ok(response);
        }

        /// <summary>
        /// Builds the first page, count items each, of ten filter catalogs for admins. Each lookup
        /// runs as its own task, and the request blocks until all of them finish.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("DefaultUserFilters")]
        public IActionResult GetDefaultFilters([FromQuery]int count)
        {
            if (!CurrentUser.IsAdmin())
                return StatusCode(406);
            // A ConcurrentBag is used because the tasks add to it at the same time. Its order is
            // not the order below, so DefaultFilters comes back unordered.
            var filters = new ConcurrentBag<DefaultUserFilter>();
            // This list is shared, read-only, by all ten tasks.
            var customerIds = CurrentUser.IsSuperAdmin() ? new List<int> () : _customersService.SuccessCustomers(CurrentUser.Roles).Select(x => x).ToList();
            var taskList = new List<Task>();
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Role;
                filter.Items = _userFiltersService.GetRolesFilter(customerIds, count).ToList();
                filter.TotalCount = _userFiltersService.GetRolesFilterCount(customerIds);
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Status;
                filter.Items = _userFiltersService.GetUserStatusFilter(customerIds).ToList();
                filter.TotalCount = 2; //locked - unlocked
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Customer;
                filter.Items = _userFiltersService.GetCustomerFilter(customerIds, count).ToList();
                filter.TotalCount = _userFiltersService.GetCustomerFilterCount(customerIds);
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Position;
                filter.Items = _userFiltersService.GetPositionFilter(customerIds, count).ToList();
                filter.TotalCount = _userFiltersService.GetPositionFilterCount(customerIds);
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Supervisor;
                filter.Items = _userFiltersService.GetSupervisorFilter(customerIds, count).ToList();
                filter.TotalCount = _userFiltersService.GetSupervisorFilterCount(customerIds);
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.RoleType;
                filter.Items = _roleFiltersService.GetRoleTypeFilter(customerIds, true).ToList();
                filter.TotalCount = _roleFiltersService.GetRoleTypeFilterCount();
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.LocalUserType;
                filter.Items = _userFiltersService.GetUserTypeFilter(customerIds).ToList();
                // LocalUserType's total is simply the number of items returned.
                filter.TotalCount = filter.Items.Count;
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Gender;
                filter.Items = _userFiltersService.GetGenderFilter(customerIds).ToList();
                // Gender's total is fixed at 3 rather than counted.
                filter.TotalCount = 3;
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Email;
                // The Email filter sets no TotalCount.
                filter.Items = _userFiltersService.GetEmailStatusFilter(customerIds).ToList();
                filters.Add(filter);
            }));
            taskList.Add(Task.Factory.StartNew(() =>
            {
                var filter = new DefaultUserFilter();
                filter.Type = FilterType.Quota;
                filter.Items = _userFiltersService.GetQuotaFilter(customerIds, count).ToList();
                filter.TotalCount = _userFiltersService.GetQuotaFilterCount(customerIds: customerIds);
                filters.Add(filter);
            }));
            // Blocks the request thread, and an exception in any task is rethrown here wrapped in
            // an AggregateException.
            Task.WaitAll(taskList.ToArray());
            
            return Ok(
                new DefaultUserFiltersResponse
                {
                    DefaultFilters = filters.ToList()
                });
        }

        /// <summary>
        /// Error maps to Error and ActionCompleted to Success; every other status, Pending
        /// included, maps to None.
        /// </summary>
        Models.V2.Profile.SafeDeleteUsersStatus MapSafeDeleteUsersStatus(UserTaskStatus status)
        {
            switch (status)
            {
                case UserTaskStatus.Error:
                    return Models.V2.Profile.SafeDeleteUsersStatus.Error;
                case UserTaskStatus.ActionCompleted:
                    return Models.V2.Profile.SafeDeleteUsersStatus.Success;
                default:
                    return Models.V2.Profile.SafeDeleteUsersStatus.None;
            }
        }
    }
}
