/*
 * Authenticates a Kerberos ticket sent in a request header against a keytab and turns it into an
 * auth token. Validate decodes the ticket through a validator built on first use, maps the
 * ticket's claims onto a temporary User via GetUserInfo, then looks up the stored user by SID. If
 * that fails it tries the email, and then, when a message setting allows it, an LDAP import. A
 * device record is found or created for that user before the token service issues the token. The
 * keytab path and validation flags are read once, in the constructor, from appsettings.json and
 * environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Settings;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public sealed class KerberosService : IKerberosService
    {
        private readonly IUserRepository _userRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IAuthTokenService _authTokenService;
        /// <summary>
        /// Keytab path from the keyTabFile setting; it may be absolute or relative to the
        /// application base directory.
        /// </summary>
        private readonly string _fileName;
        private readonly ILogger _logger;
        private readonly ILdapExportService _ldapExportService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ICustomerSettingsService _customerSettingsService;
        /// <summary>
        /// Flags applied after the ticket is decrypted. They keep the enum's default when
        /// keyTabValidation is missing or does not parse as a ValidationActions name or number.
        /// </summary>
        private readonly ValidationActions _validationActions;

        public KerberosService(ILoggerFactory loggerFactory,
            IUserRepository userRepository,
            IDeviceRepository deviceRepository,
            IAuthTokenService authTokenService,
            ILdapExportService ldapExportService,
            IMessageSettingsService messageSettingsService,
            ICustomerSettingsService customerSettingsService
        )
        {
            _userRepository = userRepository;
            _deviceRepository = deviceRepository;
            _authTokenService = authTokenService;
            _ldapExportService = ldapExportService;
            _messageSettingsService = messageSettingsService;
            _customerSettingsService = customerSettingsService;
            _logger = loggerFactory.CreateLogger<KerberosService>();
            // Built separately from the host's configuration. Environment variables are added
            // last, so they override values from appsettings.json, which is optional and is not
            // reloaded on change.
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();

            _fileName = builder.GetSection("keyTabFile")?.Value ?? string.Empty;
            var rawValidation = builder.GetSection("keyTabValidation")?.Value;
            if (rawValidation != null &&
                Enum.TryParse(typeof(ValidationActions), rawValidation, out var parsed) &&
                parsed != null)
            {
                _validationActions = (ValidationActions)parsed;
            }
        }

        private readonly object _lock = new object();

        /// <summary>
        /// Built on first use by Validator and then shared by all calls; _lock guards its creation.
        /// </summary>
        private KerberosValidator _validator;

        private KerberosValidator Validator
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the validator exists.
                // The inner test stops two threads that both saw null from each loading the
                // keytab.
                if (_validator == null)
                {
                    lock (_lock)
                    {
                        if (_validator == null)
                        {
                            var realFilePAth = _fileName;
                            // The path is first tried as given (absolute, or relative to the
                            // working directory), then joined to the base directory. Path.Combine
                            // returns an absolute second path unchanged.
                            if (!File.Exists(_fileName))
                            {
                                realFilePAth = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, realFilePAth);
                            }

                            if (!File.Exists(realFilePAth))
                            {
                                // Nothing is cached when this throws, so every later call retries
                                // the lookup and throws again until the file exists.
                                throw new ApiException(ApiStatusCode.NotFound, "File not exists " + _fileName + " or " + realFilePAth);
                            }
                            // The keytab stream is disposed as soon as the validator has been
                            // constructed from it.
                            using (var keyTabStream = new FileStream(realFilePAth, FileMode.Open, FileAccess.Read))
                            {
                                _validator = new KerberosValidator(new KeyTable(keyTabStream), null, null)
                                {
                                    ValidateAfterDecrypt = _validationActions
                                };
                            }
                        }
                    }
                }

                return _validator;
            }
        }

        /// <summary>
        /// Returns a token for the ticket's user on the given device and IP. It throws ApiException
        /// with MethodFailure when the ticket has no SID or the LDAP import cannot pick a customer,
        /// and with NotFound when no user is resolved.
        /// </summary>
        public AuthTokenEntity Validate(string header, string deviceUid, string ip)
        {
            var appType = "Api";
            // Only the header length is logged, never its contents.
            _logger.LogInformation("Validate header, length: " + (header?.Length ?? 0));
            var authenticator = new KerberosAuthenticator(Validator);
            // Blocks on the asynchronous Authenticate; a failure there surfaces through Result
            // wrapped in an AggregateException.
            var claimsIdentity = authenticator.Authenticate(header).Result;

            var claimList = claimsIdentity.Claims.ToList();

            var userGetFromClaims = GetUserInfo(claimList);
            var externalId = userGetFromClaims?.Contact?.ExternalId;
            // ExternalId is filled only from the sid claim, so a ticket without one is rejected
            // here. The message lists every claim in Claim's "type: value" form.
            if (string.IsNullOrEmpty(externalId))
            {
                throw new ApiException(ApiStatusCode.MethodFailure, "Kerberos auth error, user externalId can not be null; " + string.Join(",", claimList));
            }

            var user = _userRepository.GetExternalId(externalId!);

            // GetUserInfo always returns a new object, so userGetFromClaims is non-null here even
            // though the line above uses ?.
            if (user == null && !string.IsNullOrWhiteSpace(userGetFromClaims.Email))
            {
                user = _userRepository.TryFound(userGetFromClaims.Email);
            }

            // The import runs only when the setting is exactly the string "true" (an ordinal,
            // case-sensitive comparison). Any other value, such as "True", leaves user null.
            if (user == null && _messageSettingsService.GetDefault("KerberosAddNotExists", "false") == "true")
            {
                var customers = _customerSettingsService.GetAll()
                    .Where(x => x.Settings.Ldap != null && x.Settings.Ldap.Enabled)
                    .ToList();
                // The import needs a single LDAP configuration and customer id, so exactly one
                // customer must have LDAP enabled. Zero matches, or two or more, throw.
                if (customers.Count == 0)
                {
                    throw new ApiException(ApiStatusCode.MethodFailure, "Not found customers with enabled ldap");
                }

                if (customers.Count > 1)
                {
                    throw new ApiException(ApiStatusCode.MethodFailure, "Many customers with enabled ldap");
                }
                
                var customerWithSettings = customers.First();
                // The user is imported by the SID; if ExportUser returns null, the NotFound
                // exception at the end of this method is thrown.
                user = _ldapExportService.ExportUser(externalId, customerWithSettings.Settings.Ldap, customerWithSettings.Customer.Id);
            }
            if (user != null)
            {
                // Devices are looked up by UID and UserId. An existing device is reused only when it
                // was saved with the same UserId.
                var device = _deviceRepository.Get(deviceUid, user.Id);
                if (device == null)
                {
                    // A new device starts with status New and a random GUID as its password hash;
                    // DeviceModel becomes the string "Api".
                    device = new Device
                    {
                        Type = appType.GetAppType(),
                        UserId = user.Id,
                        DeviceUid = deviceUid,
                        Status = DeviceStatus.New,
                        PasswordHash = Guid.NewGuid().ToString(),
                        CreatedAt = DateTime.UtcNow,
                        Description = "Unknown",
                        DeviceModel = appType.ToString(),
                        ClientVersion = "1.1",
                        
                        OsVersion = "empty"
                    };
                    // Save's return value replaces the local object, so the token is issued for
                    // the device as stored.
                    device = _deviceRepository.Save(device);
                }

                return _authTokenService.GetAuthTokenEntity(user, device, ip,"");
            }

            // Reached when neither the lookups nor any import found a user. The message carries
            // the email from the claims, which is blank when the ticket had none.
            throw new ApiException(ApiStatusCode.NotFound, "User not found " + userGetFromClaims.Email);
        }

        private User GetUserInfo(IEnumerable<Claim> claims)
        {
            var user = new User
            {
                Contact = new Contact()
            };
            foreach (var item in claims)
            {
                var value = item.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    switch (item.Type)
                    {
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sn":
                        case "sn":
                        case "urn:oid:2.5.4.4":
                            user.Contact.Surname = value;
                            break;
                        case "givenName":
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname":
                        case "urn:oid:2.5.4.42":
                            user.Contact.FirstName = value;
                            break;
                        case "name":
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name":
                            user.Name = value;
                            break;
                        case "mail":
                        // The nameidentifier claim is treated as the email, and the value is set
                        // on both Contact.Email and User.Email.
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier":
                        case "urn:oid:1.2.840.113549.1.9.1":
                            user.Contact.Email = value;
                            user.Email = value;
                            break;
                        case "mobile":
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobile":
                            user.Contact.PhoneNumber = value;
                            break;
                        case "l":
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/l":
                            user.Contact.Address = value;
                            break;
                        // The account name fills both Contact.Login and User.Login.
                        case "samaccountname":
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/samaccountname":
                            user.Contact.Login = value;
                            user.Login = value;
                            break;
                        case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid":
                            user.Contact.ExternalId = value; //only sid !!!
                            break;
                    }
                }
            }
            return user;
        }
    }
}
