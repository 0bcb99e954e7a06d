/*
 * Issues and downloads licenses through a JSON HTTP API at the configured base URL. Auth posts the
 * configured email and password to /app/auth and caches the returned token. CreateLicense and
 * DownloadLicense both call Auth first and send the token's AccessToken as the Authorization
 * header. CreateLicense resolves the tenant to a user, fills in the customer details, and returns
 * the keyGuid from the response; DownloadLicense fetches a license by id.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;

namespace Payments.Services
{
    public sealed class R7CommonService : IR7CommonService
    {
        private readonly ITenantRepository _tenantRepository;
        private readonly IUserRepository _userRepository;
        private string _api;
        private R7UserAuth _userAuth;
        private R7Token _token;

        public R7CommonService(ITenantRepository tenantRepository, IR7CommonServiceSettings commonServiceSettings, IUserRepository userRepository)
        {
            _tenantRepository = tenantRepository;
            _userRepository = userRepository;
            _api = commonServiceSettings?.ApiUrl;
            _userAuth = commonServiceSettings?.User;
        }

        /// <summary>
        /// The first token obtained is reused for every later call on this instance, because _token
        /// is not cleared here.
        /// </summary>
        private R7Token Auth()
        {
            if (_token != null)
                return _token;
            using var cli = new WebClient();
            cli.Headers.Add("Content-Type", "application/json");
            var auth = JsonConvert.SerializeObject(new { email = _userAuth.Email, password = _userAuth.Password });
            var data = Encoding.UTF8.GetBytes(auth);
            // WebClient throws WebException on a non-success status, so a failed login reaches the
            // caller and leaves _token unset.
            var response = cli.UploadData(_api + "/app/auth", "POST", data);
            var r7Token = JsonConvert.DeserializeObject<R7Token>(Encoding.UTF8.GetString(response));
            _token = r7Token;
            return r7Token;
        }

        public string CreateLicense(int tenantId, int quantity, string sku)
        {
            // The tenant lookup yields a user id, which is then resolved to the full user.
            var userid = _tenantRepository.GetByTenantId(tenantId);
            var user = _userRepository.Get(userid);
            if (user == null)
            {
                throw new InvalidDataException($"User not found {userid}");
            }

            // A missing email or phone is replaced by a fixed fallback value. The customer name is
            // first name and surname joined by one space, and the start date is the current UTC
            // time.
            var licenseRequest = new CreateLicenseRequest
            {
                quantity = quantity,
                customerEmail = user.Email ?? "customer@mail.example",
                customerName = user.Contact.FirstName + " " + user.Contact.Surname,
                customerPhone = user.Contact.PhoneNumber ?? "79000000000",
                sku = sku,
                startDate = DateTime.UtcNow,
                type = 0
            };

            using var cli = GetClient(Auth().AccessToken);
            var auth = JsonConvert.SerializeObject(licenseRequest);
            var data = Encoding.UTF8.GetBytes(auth);
            var url = _api + "/app/payment/license/issue";
            var response = cli.UploadData(url, "POST", data);

            var licenseResult = JsonConvert.DeserializeObject<dynamic>(Encoding.UTF8.GetString(response));
            // The response is read dynamically. The result is null when the body deserializes to
            // null or has no keyGuid.
            return (string)licenseResult?.keyGuid;
        }

        public CreateLicenseResult DownloadLicense(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new InvalidDataException("Id can not be empty");
            }

            using var cli = GetClient(Auth().AccessToken);
            // The id is inserted into the path unencoded.
            var url = _api + "/app/payment/license/" + id + "/download";
            var response = cli.DownloadData(url);
            var licenseResult = JsonConvert.DeserializeObject<CreateLicenseResult>(Encoding.UTF8.GetString(response));
            return licenseResult;

        }

        /// <summary>
        /// The token goes into Authorization as is, with no scheme prefix. The caller owns the
        /// client and disposes it.
        /// </summary>
        private static WebClient GetClient(string token)
        {
            return new WebClient
            {
                Headers =
                {
                    {"Authorization", $"{token}"},
                    {"Content-Type", "application/json"}
                }
            };
        }
    }
}
