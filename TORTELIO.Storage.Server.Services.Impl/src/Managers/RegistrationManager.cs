/*
 * Handles user registration, one-time code confirmation, login, token refresh and password reset
 * for the chat storage server. A client usually calls SendCode first, which stores a six-digit
 * code in the codes repository under the device id plus phone or email and delivers it over the
 * message queue; CheckCode or CheckCodeWithSetUserPassword then reads the same key back through
 * CheckingCode. When the code matches, the user is found by email, phone or login, or created
 * through CreateUser. CheckCodeGetResponse then finishes the flow: it registers the device, stores
 * a first password hash and issues tokens. Login, MultiLogin and GetRefreshToken work on existing
 * users and return the same AuthResponse shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Balancers;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Validation;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.Services.Entities;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Device = TORTELIO.Storage.Server.Contracts.Models.Device;
using SendEmailMessage = TORTELIO.Storage.Server.Contracts.Messages.SendEmailMessage;
using User = TORTELIO.Storage.Server.Contracts.Models.User;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Stateless apart from its injected services, so every method reads and writes users, devices
    /// and codes only through the repositories. Outcomes are reported in several ways: status
    /// strings such as "SendCode_SMSSend", AuthResponse.State values ("NewUser", "Registered",
    /// "Login") or exceptions.
    /// </summary>
    public class RegistrationManager: IRegistrationManager
    {
        private readonly ILogger _logger;
        private readonly IUserService _userService;
        private readonly IRabbitMqService _mqService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IBalancerProvider _balancerProvider;
        private readonly IAuthTokenService _authTokenService;
        private readonly IUserRepository _userRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IPasswordService _passwordService;
        private readonly ICustomerSettingsService _customerSettingsService;

        private readonly char[] _trimChars = new[] { ' ', '\u00A0', '\t' };
        private readonly IChatUserManager _userManager;
        private readonly IEmailBuilder _emailBuilder;
        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        /// <summary>
        /// Store of pending one-time codes, keyed by device id plus a second key (login, normalized
        /// phone or email). Register and SendCode write it and CheckingCode reads it, so both sides
        /// must build the second key the same way.
        /// </summary>
        private readonly ICodesRepository _codesRepository;
        protected object obj = new object();

        public RegistrationManager(IUserService userService,
            IRabbitMqService mqService,
            IMessageSettingsService messageSettingsService,
            IBalancerProvider balancerProvider,
            
            IAuthTokenService authTokenService,
            IUserRepository userRepository,
            IDeviceRepository deviceRepository,
            ICustomerRepository customerRepository,
            IDirectoryService directoryService,
            IPasswordService passwordService,
            ICodesRepository codesRepository,
            IChatUserManager userManager,
            IEmailBuilder emailBuilder,
            ILoggerFactory loggerFactory,
            IConfirmRequestsRepository confirmRequestsRepository, ICustomerSettingsService customerSettingsService)
        {
            _userService = userService;
            _mqService = mqService;
            // The logger category is the plain class name rather than the full type name.
            _logger = loggerFactory.CreateLogger(nameof(RegistrationManager));
            _messageSettingsService = messageSettingsService;
            _balancerProvider = balancerProvider;
            _authTokenService = authTokenService;
            _userRepository = userRepository;
            _deviceRepository = deviceRepository;
            _customerRepository = customerRepository;
            _directoryService = directoryService;
            _passwordService = passwordService;
            _codesRepository = codesRepository;
            _userManager = userManager;
            _emailBuilder = emailBuilder;
            _confirmRequestsRepository = confirmRequestsRepository;
        
            _customerSettingsService = customerSettingsService;
        }

        /// <summary>
        /// Метод для авторизации пользователя через QR коды
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string Register(ChatContactQr contact)
        {
            // A missing device id is replaced with a fresh GUID. The code below is saved under
            // this id, and the caller can read the id back from the same contact object.
            if (string.IsNullOrEmpty(contact.DeviceId))
            {
                contact.DeviceId = Guid.NewGuid().ToString();
            }
            ArgumentValidation.ThrowIfNullOrEmpty(contact.Login, "contact.Login");
            ArgumentValidation.ThrowIfNullOrEmpty(contact.FullName, "contact.FullName");
 

            User user = null;
            string phone = null;
            // Email takes priority. The phone number is parsed and used for the lookup only when
            // no email was given.
            if (string.IsNullOrEmpty(contact.Email))
            {
                phone = contact.PhoneNumber.Trim(_trimChars).ParsePhone();
                // ParsePhone yields an empty result for input it cannot read, and that is reported
                // with the same message key that SendCode uses.
                if (string.IsNullOrEmpty(phone))
                {
                    throw new Exception("SendCode_InvalidPhoneNumber");
                }
                user = _userRepository.GetByPhone(phone);
            }
            else
            {
                user = _userRepository.GetByEmail(contact.Email);
            }


            if (user == null)
            {
                // A new QR user gets contact.Login as its login and a random GUID as its stored
                // password hash, so no password is known for it. GetNewChatUserData leaves its
                // status as Pending.
                user = GetNewChatUserData(contact.Login, Guid.NewGuid().ToString());
                user.Name = contact.FullName ?? contact.Login;
                user.Email = contact.Email;
                // A Contact record is attached only on the phone path. An email-only QR user is
                // saved without one.
                if (phone != null)
                {
                    user.Contact = new Contact()
                    {
                        Type = UserType.AuthorizedUser,
                        FullName = user.Name,
                        PhoneNumber = phone,
                        Login = user.Login,
                        Email = contact.Email,
                        ExternalId = contact.Email ?? user.Login
                    };
                }

                _userService.SaveUsers(user);
                // The device is always recorded as an iOS device and marked with the "QR CODE"
                // description, whatever client sent the request. A device is created only for
                // newly created users; existing users go straight to code generation.
                var device = new Device()
                {
                    Type = Contracts.Models.DeviceType.IOS,
                    UserId = user.Id,
                    DeviceUid = contact.DeviceId,
                    Description = $"QR CODE",
                    Status = DeviceStatus.Active,
                    CreatedAt = DateTime.UtcNow,
                    PasswordHash = Guid.NewGuid().ToString(),
                    DeviceModel = Contracts.Models.DeviceType.IOS.ToString(),
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
                _deviceRepository.Save(device);
            }

           // GetInt32 excludes its upper bound, so the code always has six digits, in the range
           // 100000 to 999998.
           var code = RandomNumberGenerator.GetInt32(100000, 999999);

           // The code is written back onto the caller's contact object and also stored under
           // device id plus login. Here the login, not the phone or email, is the second key.
           contact.Code =  code.ToString();

            _codesRepository.Save(contact.DeviceId, contact.Login,code.ToString());

            // The same status string as an SMS send is returned, but this method publishes no
            // message itself.
            return "SendCode_SMSSend";
        }

        /// <summary>
        /// Adds, or reuses, a user plus a device and returns tokens. An existing user found by
        /// ExternalId skips all validation and creation. Otherwise the user is looked up by email,
        /// then by phone, then by login, and CreateUser is called only when all three lookups fail.
        /// </summary>
        public AuthTokenEntity AddUser(AddUserRequest request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest);
            }
            User newUser = null;
            Device newDevice = null;
            // When ExternalId matches a user, the device for that user and DeviceId is also looked
            // up, so a repeated call for the same device reuses the device instead of adding a new
            // one.
            if (!string.IsNullOrEmpty(request.ExternalId))
            {
                newUser = _userRepository.GetExternalId(request.ExternalId);
                if (newUser != null)
                {
                    newDevice = _deviceRepository.Get(request.DeviceId, newUser.Id);
                }
            }
            if (newUser == null)
            {
                // CustomerId 0 means none was given and defaults to customer 1. The caller's
                // request object is changed in place.
                if (request.CustomerId == 0)
                {
                    request.CustomerId = 1;
                }

                // A phone that is given but cannot be parsed is rejected. A missing phone simply
                // leaves normalizePhone null.
                var normalizePhone = request?.Phone?.Trim(_trimChars).ParsePhone()
                    ?.NormalizePhone();
                if (!string.IsNullOrEmpty(request?.Phone) && normalizePhone == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, "Wrong phone number format " + request?.Phone);
                }

                var email = request?.Email;
                // With no email, the normalized phone is used as the email key. For example, Email
                // null and Phone parsing to P make every lookup below use P.
                if (string.IsNullOrEmpty(email))
                {
                    email = normalizePhone;
                }

                if (request == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest);
                }

                ArgumentValidation.ThrowIfNullOrEmpty(request?.UserPassword, "request.Password");

                // IgnorePhoneEmail lets a caller create a user with neither phone nor email. In
                // that case only the password and the login are required.
                if (!request.IgnorePhoneEmail)
                {
                    ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Phone or request.Email");
                }

                // Login defaults to the email key, which may itself be the normalized phone.
                if (string.IsNullOrEmpty(request.Login))
                {
                    request.Login = email;
                }
                newUser = _userRepository.GetByEmail(email);
                if (newUser == null)
                {
                    if (!string.IsNullOrEmpty(normalizePhone))
                    {
                        newUser = _userRepository.GetByPhone(normalizePhone);
                    }
                }
                if (newUser == null)
                {
                    newUser = _userRepository.Get(request.Login);
                    if (string.IsNullOrEmpty(request.Login))
                    {
                        request.Login = email;
                    }
                }
                if (newUser == null)
                {
                    // CreateUser returns a null device when the request has no DeviceId. The block
                    // below then creates one with a null DeviceUid.
                    var userData = CreateUser(request, normalizePhone);
                    newUser = userData.Item1;
                    newDevice = userData.Item2;
                }
            }

            // Reached for existing users without a device for this DeviceId, and for new users
            // CreateUser made no device for. The device password hash is built from
            // request.Password with request.ExternalId as the second argument; for new users
            // CreateUser has already filled ExternalId in.
            if (newDevice == null)
            {
                var type = request.Application.GetAppType();
                newDevice =new Device()
                {
                    Type =type,
                    UserId = newUser.Id,
                    DeviceUid = request.DeviceId,
                    Status = DeviceStatus.Active,
                    PasswordHash = _passwordService.GetHash(request.Password, request.ExternalId),
                    CreatedAt = DateTime.UtcNow,
                    Description = "Unknown",
                    DeviceModel = type.ToString(),
                    ClientVersion = "1.1",
                    OsVersion = "empty"
            };
                _deviceRepository.Save(newDevice);
            }

            // IsSkipSendSms chooses the token path. LoginSms is called by default; otherwise
            // tokens are issued directly through GetAuthTokenEntity with the caller's IP.
            if (!request.IsSkipSendSms)
            {
                return _authTokenService.LoginSms(newUser, newDevice);
            }
            else
            {
                return _authTokenService.GetAuthTokenEntity(newUser, newDevice, request.Ip, "");
            }
        }

        /// <summary>
        /// Starts phone or email confirmation. It either reports the state of an existing account
        /// without sending anything, or generates a code, throttles per target and device, stores
        /// the code and queues an SMS or email. When both Phone and Email are given, the phone path
        /// is taken.
        /// </summary>
        public string SendCode(SendCodeEntity request)
        {
            // The check below is reached only when both values are empty, so it always fails. The
            // combined parameter name tells the caller that one of the two is needed.
            if (string.IsNullOrEmpty(request.Phone)  && string.IsNullOrEmpty(request.Email))
            {
                ArgumentValidation.ThrowIfNullOrEmpty(request.Phone, "request.Phone and request.Email");
            }

            ArgumentValidation.ThrowIfNullOrEmpty(request.DeviceId, "request.DeviceId");
            string normalizePhone;
            User existsUserPhone;
            if (!string.IsNullOrEmpty(request.Phone))
            {
                normalizePhone = request.Phone.Trim(_trimChars).ParsePhone();
                if (string.IsNullOrEmpty(normalizePhone))
                {
                    throw new Exception("SendCode_InvalidPhoneNumber");
                }
                existsUserPhone = _userRepository.GetByPhone(normalizePhone);
                // An existing user with no UserPassword in the request gets a status string
                // instead of a code. The status is blocked, has a password already, or first
                // device, in that order of checks. Supplying UserPassword sends a code even for an
                // existing user.
                if (existsUserPhone != null && string.IsNullOrEmpty(request.UserPassword))
                {
                    if (existsUserPhone.Status == UserStatus.BlockedApp || existsUserPhone.Status == UserStatus.Blocked)
                    {
                        return "SendCode_UserWasBlocked";
                    }
                    if (!string.IsNullOrEmpty(existsUserPhone.PasswordHash))
                    {
                        return "SendCode_ExistsPassword";
                    }
                    return "SendCode_FirstDevice";
                }

                var code = RandomNumberGenerator.GetInt32(100000, 999999);
                // The balancer throttles by "phone:deviceId" under the TimeExpirationSMSValidation
                // setting. For phone P and device d1 the key is "P:d1". A refused send throws
                // SendCode_ManyRequest before any code is stored or sent.
                if (!_balancerProvider.CanSendValue("TimeExpirationSMSValidation", normalizePhone + ":" + request.DeviceId,
                    code))
                {
                    throw new Exception("SendCode_ManyRequest");
                }

                // The code is stored under the device id and the phone as returned by ParsePhone,
                // without NormalizePhone. The check methods look the code up under the key they
                // build themselves.
                _codesRepository.Save(request.DeviceId, normalizePhone,code.ToString());

                // The message text comes from the SMSRegistryTemplate setting, with a built-in
                // fallback. The code is inserted at the {0} placeholder.
                var textSms = _messageSettingsService.Get("SMSRegistryTemplate") ?? "Confirmation registration code: /api/v2/auth/CheckCode{0}";
                _mqService.Publish(new SendSmsMessage()
                {
                    ParsedPhone = normalizePhone,
                    TextMessage = string.Format(textSms, code)
                });
                return "SendCode_SMSSend";
            }
            else
            {
                // The email branch mirrors the phone branch: the same early status replies and the
                // same throttle key shape ("email:deviceId"). It stores the code under the raw
                // email, with no trimming or normalization.
                var userByEmail = _userRepository.GetByEmail(request.Email);
                if (userByEmail != null && string.IsNullOrEmpty(request.UserPassword))
                {
                    if (userByEmail.Status == UserStatus.BlockedApp || userByEmail.Status == UserStatus.Blocked)
                    {
                        return "SendCode_UserWasBlocked";
                    }
                    if (!string.IsNullOrEmpty(userByEmail.PasswordHash))
                    {
                        return "SendCode_ExistsPassword";
                    }
                    return "SendCode_FirstDevice";
                }

                var code = RandomNumberGenerator.GetInt32(100000, 999999);
                if (!_balancerProvider.CanSendValue("TimeExpirationSMSValidation", request.Email + ":" + request.DeviceId,
                    code))
                {
                    throw new Exception("SendCode_ManyRequest");
                }

                _codesRepository.Save(request.DeviceId, request.Email, code.ToString());

                // The email body reuses the SMSRegistryTemplate setting, and its fallback text
                // differs from the SMS fallback. The subject is fixed.
                var textSms = _messageSettingsService.Get("SMSRegistryTemplate") ?? "Confirmation registration code: {0}";
                _mqService.Publish(new SendEmailMessage()
                {
                    Subject = "Confirmation registration code",
                    ToEmail = request.Email,
                    TextBody = string.Format(textSms, code)
                });
                return "SendCode_EmailSend";
            }
        }

        /// <summary>
        /// Compares a submitted code with the one stored for (deviceId, key) after trimming it.
        /// Equals on two strings is an exact ordinal comparison, so a missing stored code or any
        /// difference gives false. An empty code is rejected before the repository is queried.
        /// </summary>
        private bool CheckingCode(string deviceId, string normalizePhone, string code)
        {
            code = code?.Trim(_trimChars);
            ArgumentValidation.ThrowIfNullOrEmpty(code, "request.Code");

            if (Equals(_codesRepository.Get(deviceId, normalizePhone), code) )
                return true;


            return false;
        }

        /// <summary>
        /// Admin-only registration of another user. The caller must be an admin of
        /// request.CustomerId, and the work itself is done by RegisterUser without any code check.
        /// </summary>
        public ChatUserShort AddUser(CheckCodeRequest request, User currentUser)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Request can not be empty");
            }

            // currentUser is dereferenced without a null check, so callers must pass the
            // authenticated user.
            if (!currentUser.IsAdmin(request.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Current user does not admin for customer id {request.CustomerId}");
            }

            return RegisterUser(request);
        }

        /// <summary>
        /// Creates a user without a device or tokens and returns the short user view. It throws
        /// Conflict when any user already matches by email, phone or login, so it never updates an
        /// existing account.
        /// </summary>
        public ChatUserShort RegisterUser(CheckCodeRequest request)
        {
            if (request.CustomerId == 0)
            {
                request.CustomerId = 1;
            }
            var normalizePhone = request?.Phone?.Trim(_trimChars).ParsePhone()
                ?.NormalizePhone();
            if (!string.IsNullOrEmpty(request?.Phone) && normalizePhone == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Wrong phone number format " + request?.Phone);
            }

            var email = request?.Email;
            if (string.IsNullOrEmpty(email))
            {
                email = normalizePhone;
            }

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest);
            }

            // Unlike AddUser, here the email-or-phone key is always required; there is no
            // IgnorePhoneEmail escape.
            ArgumentValidation.ThrowIfNullOrEmpty(request?.UserPassword, "request.UserPassword");
            ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Phone or request.Email");

            if (string.IsNullOrEmpty(request.Login))
            {
                request.Login = email;
            }
            var user = _userRepository.GetByEmail(email);
            if (user == null)
            {
                if (!string.IsNullOrEmpty(normalizePhone))
                {
                    user = _userRepository.GetByPhone(normalizePhone);
                }
            }
            if (user == null)
            {
                user = _userRepository.Get(request.Login);
                if (user != null)
                {
                    request.Login = email;
                }
            }
            if (user == null)
            {
                // The CheckCodeRequest is copied into an AddUserRequest so that CreateUser can be
                // shared. A DeviceId in the request still produces a device, but its result is
                // discarded here.
                user = CreateUser(MapAddUserRequest(request), normalizePhone).Item1;
            }
            else
            {
                throw new ApiException(ApiStatusCode.Conflict, $"User already exists: {user.Id}, login:{email}");
            }

            // The user's pending confirmation requests and its customer are loaded so that
            // MapShort can include them in the returned view.
            var notApprovedList = _confirmRequestsRepository.Get(user.Id);

            var customer = _customerRepository.Get(user.CustomerId);

            return user.MapShort(notApprovedList, customer);
        }

        /// <summary>
        /// Confirms a code and then either registers a new user (State "NewUser") or signs an
        /// existing user in on this device (State "Registered" and tokens from
        /// CheckCodeGetResponse). The code key is the email if given, otherwise the normalized
        /// phone.
        /// </summary>
        public AuthResponse CheckCode(CheckCodeRequest request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest);
            }
            if (request.CustomerId == 0)
            {
                request.CustomerId = 1;
            }
            var phone = request?.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone();
            // Only a null Email falls back to the phone. Email takes precedence over the phone as
            // the code key and the lookup key.
            var email = request?.Email ?? phone;
            var code = request?.Code;
            var deviceId = request?.DeviceId;
            ArgumentValidation.ThrowIfNullOrEmpty(request?.UserPassword, "request.UserPassword");
            ArgumentValidation.ThrowIfNullOrEmpty(deviceId, "request.DeviceId");
            ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Phone or request.Email");
            
            var checkCodeResult = new AuthResponse();

            // The code is checked before any user lookup or creation, so a wrong code never
            // creates an account.
            if (!CheckingCode(deviceId, email, code))
            {
                throw new Exception("Bad code confirm phone");
            }

            if (string.IsNullOrEmpty(request.Login))
            {
                request.Login = email;
            }

            var user = _userRepository.GetByEmail(email);
            if (user == null)
            {
                if (!string.IsNullOrEmpty(phone))
                {
                    user = _userRepository.GetByPhone(phone);    
                }
                
            }
            if (user == null)
            {
                // When the requested login already belongs to another user, the login is replaced
                // with the email key before creation. For example, Login "alex" taken and Email E
                // give a new user with login E.
                var byLogin = _userRepository.Get(request.Login);
                if (byLogin != null)
                {
                    request.Login = email;
                }
                // CreateNewUser fills checkCodeResult with the new user and tokens.
                // CheckCodeGetResponse is not called on this path, so no new-device email is sent.
                CreateNewUser(MapAddUserRequest(request), checkCodeResult, request.Login);

                return checkCodeResult;
            }

            var device = _deviceRepository.Get(request.DeviceId, user.Id);

            // An unknown device is added without a password hash. A known device has its type and
            // push token refreshed from the request.
            if (device == null)
            {
                device = AddDeviceInfo(request, user);
            }
            else
            {
                device.Type = (request?.Application).GetAppType();
                device.DevicePushToken = request.PushToken;
                _deviceRepository.Save(device);
            }

            var notApprovedList = _confirmRequestsRepository.Get(user.Id);
            var customer = _customerRepository.Get(user.CustomerId);

            // The result must hold the mapped user before CheckCodeGetResponse runs, because that
            // method reads Result.User.Id.
            checkCodeResult.User = user.MapShort(notApprovedList, customer);
                   checkCodeResult.State = "Registered";

            return CheckCodeGetResponse(new CheckCodeGetResponseEntity()
            {
                UserPassword =request?.UserPassword,
                RawPhone = request.Phone,
                Application = request.Application,
                Password = request.Password,
                Result = checkCodeResult,
                User = user,
                DeviceId = deviceId,
                Description = request.DeviceDescription
            });
        }

        /// <summary>
        /// Copies a CheckCodeRequest field by field into an AddUserRequest, with UserType mapped to
        /// Type. ExternalId and IgnorePhoneEmail are not set, so CreateUser derives ExternalId
        /// itself and runs the email-change step.
        /// </summary>
        private static AddUserRequest MapAddUserRequest(CheckCodeRequest request)
        {
            return new AddUserRequest()
            {
                About = request.About,
                Application = request.Application,
                Code = request.Code,
                CustomerId = request.CustomerId,
                FirstName = request.FirstName,
                Surname = request.Surname,
                MiddleName = request.MiddleName,
                DeviceDescription = request.DeviceDescription,
                DeviceId = request.DeviceId,
                BirthDate = request.BirthDate,
                Email = request.Email,
                Login = request.Login,
                PushToken = request.PushToken,
                UrlServerName = request.UrlServerName,
                UserPassword = request.UserPassword,
                Password = request.Password,
                Profile = request.Profile,
                Gender = request.Gender,
                AdditionalPhoneNumber = request.AdditionalPhoneNumber,
                DepartmentId = request.DepartmentId,
                FullAddress = request.FullAddress,
                OfficeAddress = request.OfficeAddress,
                Phone = request.Phone,
                PostIndex = request.PostIndex,
                Position = request.Position,
                SupervisorId = request.SupervisorId,
                Country = request.Country,
                Type = request.UserType
            };
        }

        /// <summary>
        /// Creates and saves an active device for the user from the request. DeviceModel is the raw
        /// application string rather than the parsed type name, and no password hash or creation
        /// time is set here.
        /// </summary>
        private Device AddDeviceInfo(CheckCodeRequest request, User newUser)
        {
            var application = request?.Application;

            var deviceUid = request.DeviceId;
            var type = application.GetAppType();
            var device = new Device()
            {
                Type = type,
                UserId = newUser.Id,
                DeviceUid = deviceUid,
                Description = request.DeviceDescription,
                Status = DeviceStatus.Active,
                DeviceModel = application?.ToString(),
                ClientVersion = "1.1",
                OsVersion = "empty"
            };

            _deviceRepository.Save(device);
            return device;
        }

        /// <summary>
        /// Code confirmation for a user who must already exist under the given phone. It is used to
        /// sign in on a device and, when the account has no password yet, to set one through
        /// CheckCodeGetResponse.
        /// </summary>
        public AuthResponse CheckCodeWithSetUserPassword(CheckCodeWithSetUserPasswordRequest request)
        {
            var phone = request?.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone();
            var code = request?.Code;
            var deviceId = request?.DeviceId;
            // Only a phone is accepted here; the code key is the normalized phone.
            ArgumentValidation.ThrowIfNullOrEmpty(phone, "request.Phone");
            ArgumentValidation.ThrowIfNullOrEmpty(code, "request.Code");
            ArgumentValidation.ThrowIfNullOrEmpty(request?.UserPassword, "request.UserPassword");
            ArgumentValidation.ThrowIfNullOrEmpty(deviceId, "request.DeviceId");

            var checkCodeResult = new AuthResponse();

            if (!CheckingCode(deviceId, phone, code))
            {
                throw new Exception("Bad code confirm phone");
            }
            
            var user = _userRepository.GetByPhone(phone);
            // A valid code for a phone without a user ends in InvalidCredentialException rather
            // than creating an account.
            if (user == null) throw new InvalidCredentialException("User not found");
            var notApprovedList = _confirmRequestsRepository.Get(user?.Id);
            var customer = _customerRepository.Get(user.CustomerId);

            checkCodeResult.User = user.MapShort(notApprovedList, customer);

            checkCodeResult.State = "Registered";

            return CheckCodeGetResponse(new CheckCodeGetResponseEntity()
            {
                RawPhone = request.Phone,
                Application = request.Application,
                UserPassword = request.UserPassword,
                Result = checkCodeResult,
                User = user,
                DeviceId = deviceId,
                Description = request.DeviceDescription
            });
        }


        /// <summary>
        /// Parameter bundle passed to CheckCodeGetResponse. UserPassword is the account password,
        /// Password is the device password, RawPhone is the phone as typed, and Result already
        /// holds the mapped user.
        /// </summary>
        private class CheckCodeGetResponseEntity
        {
            public string UserPassword { get; set; }
            public string Password { get; set; }
            public string RawPhone { get; set; }
            public string Application { get; set; }
            public AuthResponse Result { get; set; }
            public User User { get; set; }
            public string DeviceId { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Final step for existing users after a successful code check. It rejects blocked devices,
        /// stores a first account password, creates the device if needed and notifies the user by
        /// email, then adds tokens to Result.
        /// </summary>
        private AuthResponse CheckCodeGetResponse(CheckCodeGetResponseEntity request)
        {
            var device = _deviceRepository.Get(request.DeviceId, request.Result.User.Id);
            
            // Only the BlockedApp status stops sign-in here. Other device statuses pass through.
            if (device != null && device.Status == DeviceStatus.BlockedApp)
            {
                throw new Exception("Device is blocked");
            }

            // The user is reloaded by id. Its Contact.ExternalId is the second argument to GetHash
            // here, matching the value CreateUser used when the hash was first stored.
            var user = _userRepository.Get(request.Result.User.Id);
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "user not found");
            }
            var hashedPassword = request.UserPassword != null ? _passwordService.GetHash(request.UserPassword, user.Contact.ExternalId) : String.Empty;
            // The password is written only when request.User has no hash yet, so an existing
            // account password is never overwritten on this path. Note that the check reads
            // request.User while the reload above is only used for ExternalId.
            if (!String.IsNullOrEmpty(hashedPassword) && String.IsNullOrEmpty(request.User.PasswordHash))
            {
                _userRepository.UpdatePassword(request.User.Id, hashedPassword);
            }
            // A newly seen device also triggers a NewDeviceLogin email built from the phone, the
            // application plus description and the user name. It is queued only when the builder
            // returns a message.
            if (device == null)
            {
                var type =request.Application.GetAppType(); 
                device = new Device()
                {
                    Type = type,
                    UserId = request.Result.User.Id,
                    DeviceUid = request.DeviceId,
                    Status = DeviceStatus.Active,
                    PasswordHash = _passwordService.GetHash(request.Password, user.Contact.ExternalId),
                    CreatedAt = DateTime.UtcNow,
                    Description = (request.Description),
                    DeviceModel = type.ToString(),
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
                _deviceRepository.Save(device);
                
                var emailMsg = _emailBuilder.GetMessage(new GetMessageEntity()
                {
                    Type = MessageSettingsTypeEnum.NewDeviceLogin,
                    Email = request.Result.User.Email,
                    Param = new object[]
                    {
                        request.RawPhone,
                        $"{request.Application} {request.Description}",
                        request.User.Name
                    }
                });
                
                if (emailMsg != null)
                {
                    _mqService.Send(emailMsg);
                }
            }

            // Tokens are issued through LoginSms for the user object passed in by the caller and
            // the found or new device.
            request.Result.Tokens = _authTokenService.LoginSms(request.User, device);

            return request.Result;
        }

        /// <summary>
        /// Creates a user from a checked code request and fills result with State "NewUser", the
        /// mapped user and LoginSms tokens for the device CreateUser made.
        /// </summary>
        private void CreateNewUser(AddUserRequest request, AuthResponse result, string login)
        {
            result.State = "NewUser";
            var  ob = CreateUser(request, request.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone());

            var user = ob.Item1;
            var customer = _customerRepository.Get(user.CustomerId);
            var notApprovedList = _confirmRequestsRepository.Get(user.Id);
            var u = user.MapShort(notApprovedList, customer);
            result.User = u;
            result.Tokens = _authTokenService.LoginSms(user, ob.Item2);
        }
        
        /// <summary>
        /// Builds, saves and prepares a new user, then returns it with its device. The device is
        /// null when the request has no DeviceId. The steps run in order: build user and contact,
        /// save, copy directory pattern, save device, start email confirmation.
        /// </summary>
        private Tuple<User, Device> CreateUser(AddUserRequest request, string normalizePhone)
        {
            _logger.LogWarning("Create new user :"+ (request.Login ?? request.Email));
            
            // GetNewChatUserData starts with the phone as login and an empty hash. Both are
            // replaced below.
            var newUser = GetNewChatUserData(normalizePhone, string.Empty, request.Type);
            newUser.Email = request.Email;
            // Login falls back from request.Login to the phone and then to the email.
            newUser.Login = request.Login ?? normalizePhone ?? request.Email;
            newUser.CustomerId = request.CustomerId;
            // ExternalId defaults to Email, or to Login when Email is null. The second check
            // covers an empty Email: Email "" gives ExternalId "" and is then replaced by Login.
            // ExternalId is stored on the contact and is the second argument to every later
            // GetHash call for this user, so it must stay stable.
            if (string.IsNullOrEmpty(request.ExternalId))
            {
                request.ExternalId = newUser.Email ?? newUser.Login;
            }
            if (string.IsNullOrEmpty(request.ExternalId))
            {
                request.ExternalId = newUser.Login;
            }
            // A null UserPassword leaves the account without a password hash. CheckCodeGetResponse
            // can set it later.
            newUser.PasswordHash = request.UserPassword != null ? _passwordService.GetHash(request.UserPassword, request.ExternalId) : String.Empty;
            newUser.Gender = request.Gender;
            newUser.Type = request.Type;

            // Profile, address and extra phone data are not separate columns; they are serialized
            // to JSON in Contact.Json.
            var jsonObj = new ContactAdditional()
            {
                Profile = request.Profile,
                PostIndex = request.PostIndex,
                Country = request.Country,
                AdditionalPhoneNumber = request.AdditionalPhoneNumber,
                Gender = request.Gender
            };                  
            if (request.FullAddress != null)
            {
                jsonObj.FullAddress = request.FullAddress;
            }         

            newUser.Contact = new Contact()
            {
                FullName = newUser.Name,
                FirstName = request.FirstName,
                Notes = request.About,
                MiddleName = request.MiddleName,
                Surname = request.Surname,
                PhoneNumber = normalizePhone,
                Login = newUser.Contact?.Login ?? newUser.Login,
                ExternalId = request.ExternalId,
                Email = request.Email,
                Type = default(UserType),
                BirthDate = request.BirthDate,
                AddressId = request.FullAddress,
                Json = JsonConvert.SerializeObject(jsonObj)
            };
            // The display name is derived from the contact's name parts once the contact exists.
            newUser.Name = newUser.Contact.GetFullName();

            // SaveUsers returns a pair whose second item is the saved user. That user, which
            // carries the database id, is used from here on.
            var pairUser = _userService.SaveUsers(newUser);
            Device device = null;
            var user = pairUser.Item2;
            // CopyPattern runs for every new user before the device is created. Login and
            // MultiLogin call it as well.
            _directoryService.CopyPattern(user);

            _logger.LogWarning($"New user CopyPattern :{user.Id}"  );
            
            if (!string.IsNullOrEmpty(request.DeviceId))
            {
                var type = (request?.Application).GetAppType();
                device = new Device()
                {
                    Type = type,
                    UserId = user.Id,
                    DeviceUid = request.DeviceId,
                    Description = request.DeviceDescription,
                    Status = DeviceStatus.Active,
                    CreatedAt = DateTime.UtcNow,
                    PasswordHash = _passwordService.GetHash(request.Password, request.ExternalId),
                    DeviceModel = type.ToString(),
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
                _deviceRepository.Save(device);
            }

            // When an email is given, the address is registered through the chat user manager's
            // email-change flow, skipping its existence and confirmation-request checks.
            // IgnorePhoneEmail turns this step off.
            if (!string.IsNullOrEmpty(request.Email))
            {
                if (!request.IgnorePhoneEmail)
                {
                    _userManager.ChangeEmail(new ChangeEmailEntity()
                        {NewEmail = request.Email, UserId = user.Id, UrlServerName = request.UrlServerName, Type = (int)user.Type, CheckConfirmRequests = false, SkipCheckExists = true});
                }
            }

            return new Tuple<User, Device>(user, device);
        }

        /// <summary>
        /// Base record for new users: empty name, Pending status and the given login, hash and
        /// type.
        /// </summary>
        private static User GetNewChatUserData(string login, string userPasswordHash, UserType type = UserType.Default)
        {
            return new User
            {
                Name = string.Empty,
                Login = login,
                Status = UserStatus.Pending,
                PasswordHash = userPasswordHash,
                Type = type
            };
        }

        /// <summary>
        /// Exchanges an access token and refresh token for new tokens on an active device. Failures
        /// return a State message with no tokens instead of throwing, so callers must check State.
        /// </summary>
        public AuthResponse GetRefreshToken(RefreshTokenData request)
        {
            ArgumentValidation.ThrowIfNull(request, nameof(request));
            ArgumentValidation.ThrowIfNullOrEmpty(request.Token, "request.Token");
            ArgumentValidation.ThrowIfNullOrEmpty(request.DeviceId, "request.DeviceId");
            ArgumentValidation.ThrowIfNullOrEmpty(request.RefreshToken, "request.RefreshToken");

            // A missing client version becomes an empty string, and the device's stored version is
            // overwritten with it below.
            request.CurrentApplicationVersion = request.CurrentApplicationVersion ?? String.Empty;
            var result = new AuthResponse();
            var user = _userManager.GetByToken(request.Token);
            if (user == null)
            {
                result.State = "Token not valid";
                return result;
            }
            var device = _deviceRepository.Get(request.DeviceId, user.Id);
            // Only an Active device can refresh. A missing, pending or blocked device gets "User
            // devices not found".
            if (device == null || device.Status != DeviceStatus.Active)
            {
                result.State = "User devices not found";
                return result;
            }

            var tokenData = _authTokenService.GetAuthTokenRefresh(new GetAuthTokenRefreshData() {AuthToken = request.Token, RefreshToken = request.RefreshToken, UserId = user.Id});

            if (tokenData == null)
            {
                result.State = "Token and RefreshToken not valid";
                return result;
            }
 
            var appType = (request.ApplicationType ?? String.Empty).GetAppType();
            // The push token is replaced only when a new PushId is sent. Description and type are
            // always overwritten from the request, even when those values are null or empty.
            device.DevicePushToken = String.IsNullOrEmpty(request.PushId) ?  device.DevicePushToken : request.PushId;
            device.ClientVersion = request.CurrentApplicationVersion; 
            device.Description = request.DeviceDescription;
            device.Type = appType;

            _deviceRepository.Save(device);

            result.State = "Registered";
            result.Tokens = tokenData;

            var customer = _customerRepository.Get(user.CustomerId);
            result.User = user.MapShort(_confirmRequestsRepository.Get(user.Id) , customer);

            return result;
        }

        /// <summary>
        /// Метод вызывается для авторизации пользователя в системе
        /// </summary>
        /// <param name="credentials">Данные для входа с вышестоящих уровней</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public AuthResponse Login(ILoginCredentials credentials)
        {
            ArgumentValidation.ThrowIfNull(credentials?.Login, nameof(credentials.Login));
            // A login may carry either a plain password or a precomputed hash. The argument check
            // fails only when both are missing.
            if (credentials?.Password == null && credentials?.PasswordHash == null)
            {
                ArgumentValidation.ThrowIfNull(credentials?.Password, nameof(credentials.Password));
            }
            ArgumentValidation.ThrowIfNull(credentials?.DeviceId, nameof(credentials.DeviceId));

            var result = new AuthResponse();

            // An empty application type is stored as the literal "empty" before the credentials go
            // to the token service.
            if (String.IsNullOrEmpty(credentials.ApplicationType))
            {
                credentials.ApplicationType = "empty";
            }
            var authToken = _authTokenService.Login(credentials);

            if (!authToken.UserId.HasValue)
            {
                throw new AuthenticationException("User not found");
            }

            var user = authToken.User;

            var notApprovedList = _confirmRequestsRepository.Get(authToken.UserId.Value);
            var customer = _customerRepository.Get(user.CustomerId);
            result.User = user.MapShort(notApprovedList, customer);

            _directoryService.CopyPattern(user);

            // The user object is cleared from the token entity after use, so it is returned only
            // through result.User.
            authToken.User = null;
            result.Tokens = authToken;
            result.State = "Login";

            return result;
        }

        public List<ChatContactEntity> UpdateContactList(UpdateContactListRequest request, string token)
        {
           return new List<ChatContactEntity>();
        }

        /// <summary>
        /// Sets a new password from a reset-password code. The confirm request is removed as it is
        /// read, so each code works at most once, even when it has expired.
        /// </summary>
        public ChangePasswordStatus CheckCodeWithSetPasswordByUser(CheckCodeWithSetUserPasswordRequest request)
        {
            var code = request?.Code;
            ArgumentValidation.ThrowIfNullOrEmpty(code, "request.Code");
            ArgumentValidation.ThrowIfNullOrEmpty(request?.UserPassword, "request.UserPassword");

            var status = _confirmRequestsRepository.GetAndDelete(ConfirmRequestKeyEnum.ResetPasswordCode.ToString(), code);
            // A missing request or a past expiry gives ExpiredLink. A request with no Expired
            // value never expires on this path.
            if (status == null || status.Expired.HasValue && status.Expired.Value < DateTime.UtcNow)
            {
                return ChangePasswordStatus.ExpiredLink;
            }

            var user = _userRepository.Get(status.UserId);
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "user not found");
            }

            // The new hash overwrites any existing password. The contact's ExternalId is the same
            // second argument used when the account was created.
            var hashedPassword = _passwordService.GetHash(request.UserPassword, user.Contact.ExternalId);
            _userRepository.UpdatePassword(status.UserId, hashedPassword);

            return ChangePasswordStatus.Changed;
        }

        /// <summary>
        /// Checks a reset-password code without consuming it and returns the password rules the
        /// reset form must enforce. The code stays valid for a later CheckCodeWithSetPasswordByUser
        /// call.
        /// </summary>
        public ResetPasswordData CheckCodeSetPassword(string code) {
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "Empty Code");
            }

            var request = _confirmRequestsRepository.Get(ConfirmRequestKeyEnum.ResetPasswordCode.ToString(), code, false);

            // Here, unlike the method above, a request without an Expired value counts as
            // inactive. Only a set expiry later than now gives IsActive true.
            var model = new ResetPasswordData
            { 
                IsActive = request is { Expired: { } expired } && expired > DateTime.UtcNow
            };

            if (!model.IsActive)
            {
                return model;
            }
            
            var user = _userService.GetByIds(new List<long> { request.UserId }, false).FirstOrDefault();
            if (user is null) {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.ObjectNotFound, "User not found");
            }

            // Default rules apply when the customer has no PasswordSecurity settings: at least 8
            // characters, with special characters and capital letters required.
            model.MinLength = 8;
            model.UseSpecialCharacters = true;
            model.UseCapitalLetters = true;

            // Customer settings replace every rule. Unset optional flags (lower-case letters,
            // allowed special characters) become false.
            var passwordSecurity = _customerSettingsService.Get(user.CustomerId)?.PasswordSecurity;
            if (passwordSecurity != null)
            {
                model.MinLength = passwordSecurity.MinLength;
                model.UseCapitalLetters = passwordSecurity.UseCapitalLetters;
                model.UseDigital = passwordSecurity.UseDigital;
                model.UseSpecialCharacters = passwordSecurity.UseSpecialCharacters;
                model.UseLowLetter = passwordSecurity.UseLowLetter ?? false;
                model.UseAllowedSpecialCharacters = passwordSecurity.UseAllowedSpecialCharacters ?? false;
            }
          
            return model;
        }
        
        /// <summary>
        /// Метод вызывается для авторизации пользователя в системе и исключения из правила выкидывания из системы.
        /// </summary>
        /// <param name="credentials">Данные для входа с вышестоящих уровней</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
     public AuthResponse MultiLogin(ILoginCredentials credentials)
        {
            var result = new AuthResponse();

            var authToken = _authTokenService.MultiLogin(credentials);

            if (!authToken.UserId.HasValue)
            {
                throw new AuthenticationException("User not found");
            }

            var user = authToken.User;

            var notApprovedList = _confirmRequestsRepository.Get(authToken.UserId.Value);
            var customer = _customerRepository.Get(user.CustomerId);
            result.User = user.MapShort(notApprovedList, customer);

            _directoryService.CopyPattern(user);

            authToken.User = null;
            result.Tokens = authToken;
            result.State = "Login";

            return result;
        }
    }
}
