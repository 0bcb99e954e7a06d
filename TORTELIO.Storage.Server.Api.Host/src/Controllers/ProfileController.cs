/*
 * Exposes the api/v1/Profile endpoints. They cover avatar upload and download, reading and
 * updating the caller's profile, creating and listing users as an admin, building filter counts
 * and confirming e-mail. Most actions read CurrentUser from the base controller, and when an
 * action needs an admin and the caller is not one, it answers 406. Writes go through the injected
 * managers and repositories. Avatar uploads and profile updates publish a message through the
 * RabbitMQ service only after their storage or update step has run. Registration, profile update
 * and e-mail confirmation all get their server URL from one helper, which prefers a configured API
 * URL over the request host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Profile.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl.Profiles;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Api.Host.Models.V2.Profile;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using CatalogValue = TORTELIO.Storage.Server.Services.Impl.Profiles.CatalogValue;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProfileController : BaseControllerV2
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
        private readonly IRegistrationManager _registrationManager;
        private readonly IRoleRepository _roleRepository;

        /// <summary>
        /// Receives every collaborator by injection and stores it unchanged; none of them is
        /// checked for null here.
        /// </summary>
        public ProfileController(
            IChatUserManager userManager, 
            IRabbitMqService rabbitMqService,
            IMessageSettingsService messageSettingsService,
            IPersistFileStorageService persistFileStorageService,
            IAvatarManager avatarManager,
            IProfileFiltersRepository profileFiltersRepository,
            IProfileUsersRepository profileUsersRepository,
            IUserRepository userRepository,
            IRoleService roleService,
            IRegistrationManager registrationManager,
            IRoleRepository roleRepository)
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
            _registrationManager = registrationManager;
            _roleRepository = roleRepository;
        }

        /// <summary>
        /// Обновляет аватар
        /// </summary>
        [HttpPost]
        [RequestFormLimits(ValueLengthLimit = Int32.MaxValue, MultipartBodyLengthLimit = 2147483647)]
        [RequestSizeLimit(737280000)]
        [DisableRequestSizeLimit]
        [Route("UploadAvatar")]
        [Authorize]
        public IActionResult UploadAvatar(IFormFile file)
        {
            // Only admins may upload; any other caller gets 406 Not Acceptable before the file is
            // looked at.
            if (!CurrentUser.IsAdmin()){
                return StatusCode(406);
            }
            if (file == null) {
                return BadRequest("Collection is empty");
            }

            // The avatar is recorded for both the caller's contact and the caller's user account,
            // so one message carries both ids. A caller without a contact id cannot upload at all.
            long? id = CurrentUser.ContactId;
            if (id == null) {
                return BadRequest("User did not have contact information");
            }

            List<PersistAvatarEntity> entities = new List<PersistAvatarEntity>();
            PersistAvatarEntity user = new PersistAvatarEntity()
            {
                Id = id.Value,
                Type = AvatarType.Contact
            };
            entities.Add(user);
            entities.Add(new PersistAvatarEntity()
            {
                Id = CurrentUser.Id,
                Type = AvatarType.User
            });
            // The file name is HTML-decoded, so an uploaded name a&amp;b.png is stored as a&b.png.
            PersistAvatarImageMessage message = new PersistAvatarImageMessage()
            {
                Entities = entities,
                FileName = WebUtility.HtmlDecode(file.FileName),
                MimeType = file.ContentType,
                CurrentUserId = CurrentUser.Id,
                ContentLength = file.Length
            };
            // The whole upload is buffered in memory so it can be read twice, once to validate it
            // and once to save it.
            MemoryStream ms = new MemoryStream();
            file.CopyTo(ms);
            try {
                ms.Position = 0;
                // Decoding into a Bitmap serves only as a format check. The bitmap is disposed at
                // once, and any decode failure becomes a 400.
                using (new Bitmap(ms)) {
                }
            }
            catch (Exception) {
                return BadRequest("Unknown image format");
            }
            // Rewinding is required because decoding moved the position; without it the save would
            // start wherever decoding stopped.
            ms.Position = 0;

            // The file is saved before publishing so the message can carry the returned storage
            // id. A null ExtId falls back to an empty string.
            message.FileStorageId = _persistFileStorageService.Save(user.ExtId ?? "", ms, null);
            _rabbitMqService.Publish(message);

            // Responds with the constant -1, because at this point only a storage id exists and no
            // avatar id has been produced.
            return Ok(-1);
        }

        [HttpGet]
        [Authorize]
        [Route("GetSome")]
        public IActionResult GetSome()
        {
            // A caller without a contact is rejected before the contact fields are read.
            var contact = CurrentUser.Contact;
            if (contact == null)
            {
                return BadRequest("User did not have contact information");
            }
            // Answers in the same UpdateProfileRequest shape that Update accepts. Id is left at
            // its default, and the contact's full name goes into Name.
            var result = new UpdateProfileRequest
            {
                CustomerId = CurrentUser.CustomerId,
                BirthDate = contact.BirthDate,
                FirstName = contact.FirstName,
                MiddleName = contact.MiddleName,
                Surname = contact.Surname,
                Email = contact.Email,
                Name = contact.FullName
            };
            return Ok(result);
        }
        
        [HttpGet]
        [HttpPost]
        [Authorize]
        [Route("Add")]
        public IActionResult AddProfile([FromBody] AddProfileRequest request)
        {
            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(406);
            }

            if (request == null)
            {
                return BadRequest();
            }
            // The posted profile is both the source of the registration data and the response. Its
            // Id is overwritten with the new user's id before it is returned.
            ProfileUser profile = request.User;
            CheckCodeRequest userData = new CheckCodeRequest
            {
                FirstName = profile.FirstName,
                Surname = profile.Surname,
                MiddleName = profile.MiddleName,
                Email = profile.Email,
                Phone = profile.PhoneNumber,
                UrlServerName = GetServerUrl(),
                Password = request.Password
            };
            // Registration runs first, then the stored user is reloaded by the new id for role
            // assignment. Role ids are taken from request.User.Roles, so a null Roles list throws
            // after the user already exists.
            var newUser = _registrationManager.AddUser(userData, CurrentUser);
            var user = _userRepository.Get(newUser.Id);
            _roleService.UpdateRoles(request.User.Roles.Select(x => x.Id).ToList(), user, CurrentUser);
            
            profile.Id = newUser.Id;
            
            return Ok(profile);
        }

        [HttpPost]
        [Authorize]
        [Route("Update")]
        public IActionResult UpdateProfile([FromBody] UpdateProfileRequest request)
        {
            // Invalid input here throws instead of returning 400, so the status the client sees
            // depends on the host's exception handling.
            if (request == null)
            {
                throw new Exception("Request data is empty");
            }

            if (!string.IsNullOrEmpty(request.Email))
            {
                // A non-empty e-mail that ParseEmail reduces to an empty value is rejected. A
                // missing or empty e-mail skips the check entirely.
                string email = request.Email.ParseEmail();
                if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(request.Email))
                {
                    throw new Exception("Email not valid");
                }
            }
            var user = CurrentUser;
            var deviceId = CurrentIdentity.Device;
            // Editing another user needs a positive Id that differs from the caller's and an admin
            // caller. A non-admin sending another Id falls through and updates their own profile,
            // and an Id of 0 or less always means self.
            if (request.Id > 0 && user.Id != request.Id)
            {
                if (user.IsAdmin())
                {
                    // When an admin edits someone else, the caller's device is dropped. The target
                    // must belong to the caller's customer, otherwise the call ends with 406
                    // before anything is written.
                    deviceId = null;
                    user = _userManager.Get(request.Id);
                    if (user.CustomerId != CurrentUser.CustomerId)
                    {
                        return StatusCode(406);
                    }
                }
            }
            var data = new UpdateProfileData()
            {
                NewProfile = request,
                User = user,
                UrlServerName = GetServerUrl(),
                Device = deviceId
            };
            // The update runs synchronously first and the message is published afterwards, so an
            // update that throws publishes nothing.
            _userManager.UpdateProfile(data);

            _rabbitMqService.Publish(new UpdateProfileMessage
            {
                NewProfile = request,
                User = user
            });

            return Ok();
        }

        private string GetServerUrl()
        {
            // Reads the configured ApiUrl setting and passes the request host as the default. For
            // a request to localhost:5001 with no setting stored, the result is "localhost:5001".
            return _messageSettingsService.GetDefault(MessageKeys.ApiUrl, Request.Host.ToUriComponent());
        }

        /// <summary>
        /// Возвращает аватар
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("GetAvatar")]
        public IActionResult GetAvatar(long id, int numPhoto)
        {
            // A missing stream or missing avatar metadata yields 404, including when the manager
            // returns null.
            var avatarData = _avatarManager.GetAvatar(id, numPhoto);
            HttpResponseMessage response = new HttpResponseMessage();
            if (avatarData?.Stream == null || avatarData?.Avatar == null)
            {
                return NotFound();
            }
            var stream = avatarData.Stream;
            var avatarEntity = avatarData.Avatar;
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(avatarEntity.MimeType);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = avatarEntity.FileName
            };
            // Streams the stored image back with its saved MIME type and file name.
            return File(stream, avatarEntity.MimeType, avatarEntity.FileName);
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("ConfirmEmail")]
        public IActionResult ConfirmEmail(string code)
        {
            // Open to anonymous callers. The code and the server URL go to the user manager, and
            // its result is returned as 200 whatever it holds.
            string serverUrl = GetServerUrl();
            return Ok(_userManager.ConfirmEmail(code, serverUrl));
        }

        [HttpPost]
        [Authorize]
        [Route("Users")]
        public IActionResult GetUsers([FromBody] GetProfileUsersRequest request)
        {
            var user = CurrentUser;
            if (!user.IsAdmin())
            {
                return StatusCode(406);
            }

            var filters = request.Filters;
            // The customer scope comes from the caller, never from the request, so an admin lists
            // only users of their own customer. Paging and sort values pass through unchecked.
            ProfileUserConditions conditions = new ProfileUserConditions()
            {
                CustomerId = CurrentUser.CustomerId,
                Count = request.Count,
                Offset = request.Offset,
                SortOrder = request.SortOrder,
                SortField = request.SortField,
                Query = request.Query
            };
            if (filters != null)
            {
                // Active filter values are cast to UserStatus one by one, while roles and
                // departments are passed on as sent.
                conditions.Statuses = filters.Active?.Select(x => (UserStatus) x).ToList();
                conditions.Roles = filters?.Roles;
                conditions.Departments = filters?.Department;
                // The e-mail filter is applied only when exactly one value is sent; any other count
                // leaves it unset.
                conditions.EmailActivated = filters?.Email?.Any() == true && filters.Email.Count == 1 ? (int?)filters.Email.First() : null;
            }
            // The same conditions feed both the page query and the count, so TotalCount covers the
            // whole filtered set rather than just the page. Offset and Count are echoed back from
            // the request.
            var users =  _profileUsersRepository.GetList(conditions);
            ProfileUsersResponse response = new ProfileUsersResponse()
            {
                Offset = request.Offset,
                Count = request.Count,
                TotalCount = _profileUsersRepository.GetCount(conditions),
                Users = users.Select(x => MapUser(x)).ToList()
            };
            return Ok(response);
        }

        private ProfileUser MapUser(ProfileUserData data)
        {
            // RoleTypes keeps each role type once, so two roles of the same type give one entry,
            // while Roles keeps every role with its id and name. Department is always a
            // CatalogValue object, even when the department fields are empty.
            ProfileUser user = new ProfileUser
            {
                Id = data.Id,
                Name = data.Name,
                Surname = data.Surname,
                MiddleName = data.MiddleName,
                Email = data.Email,
                BirthDate = data.BirthDate,
                PhoneNumber = data.PhoneNumber,
                Department = new CatalogValue
                {
                    Name = data.DepartmentName,
                    Id = data.DepartmentId
                },
                RoleTypes = data.Roles.Select(x => x.Type).Distinct().ToList(),
                Roles = data.Roles.Select(X => new CatalogValue
                {
                    Id = X.Id,
                    Name = X.Name
                }).ToList(),
                UserStatus = data.Status
            };
            // Position comes only from the JSON blob. An empty Json leaves Position unset, and
            // malformed JSON makes DeserializeObject throw for the whole list.
            if (!string.IsNullOrEmpty(data.Json))
            {
                var additionalData = JsonConvert.DeserializeObject<ContactAdditional>(data.Json);
                user.Position = additionalData.Position;
            }

            return user;
        }

        [HttpGet]
        [Authorize]
        [Route("Filters")]
        public IActionResult GetFilters()
        {
            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(406);
            }
            int customerId = CurrentUser.CustomerId;
            // Three filter lists are loaded into a dictionary keyed by filter type and read back
            // by key below. The role-type counts are loaded separately from the role repository.
            var filters = new Dictionary<ProfileFilterType, List<ProfileCountedFilter>>();
            filters.Add(ProfileFilterType.Active, _profileFiltersRepository.GetUserStatusFilter(customerId));
            filters.Add(ProfileFilterType.Department, _profileFiltersRepository.GetDepartmentsFilter(customerId));
            filters.Add(ProfileFilterType.Email, _profileFiltersRepository.GetEmailActivationFilter(customerId));

            var response = new ProfileFiltersResponse
            {
                filters = new List<FilterContainer>()
            };
            // The response keeps a fixed order: status, department, role type, e-mail. Each entry
            // maps Name, Id and Count to label, value and counter.
            response.filters.Add(new FilterContainer
            {
                label = "",
                value = ProfileFilterType.Active.ToString().ToLower(),
                list = filters[ProfileFilterType.Active].Select(x => new FilterValueContainer
                {
                    label = x.Name,
                    value = x.Id,
                    counter = x.Count
                }).ToList()
            });
            response.filters.Add(new FilterContainer
            {
                label = "Отдел",
                value = ProfileFilterType.Department.ToString().ToLower(),
                list = filters[ProfileFilterType.Department].Select(x => new FilterValueContainer
                {
                    label = x.Name,
                    value = x.Id,
                    counter = x.Count
                }).ToList()
            });
            response.filters.Add(new FilterContainer
            {
                label = "Тип",
                value = "type",
                list = _roleRepository.RolesWithUsersCount(customerId, null, null).Select(x => new FilterValueContainer
                {
                    label = x.Name,
                    value = x.Id,
                    counter = x.Count
                }).ToList()
            });
            response.filters.Add(new FilterContainer
            {
                label = "Email",
                value = "email",
                list = filters[ProfileFilterType.Email].Select(x => new FilterValueContainer
                {
                    label = x.Name,
                    value = x.Id,
                    counter = x.Count
                }).ToList()
            });
            return Ok(response);
        }
    }
}
