/*
 * Client for a remote license HTTP API. The base URL and login credentials come from settings at
 * construction. It authenticates once and caches the returned token in _token for the life of the
 * instance. Every other request creates a new WebClient that carries that token and sends or
 * receives UTF-8 JSON. Its calls issue a license for a tenant's user and download a license by its
 * id.
 */
using TORTELIO.Payments.Contracts;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using System;
using TORTELIO.Storage.Server.Contracts.Models;
using System.IO;
using Newtonsoft.Json;
using System.Text;

namespace TORTELIO.Payments.Services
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
			_api = commonServiceSettings.ApiUrl;
			_userAuth = commonServiceSettings.User;
		}

		public R7Token Auth()
		{
			// Once a token has been obtained it is reused for every later call; nothing here
			// renews or discards it.
			if (_token != null) return _token;

			using (var client = new System.Net.WebClient())
			{
				client.Headers.Add("Content-Type", "application/json");

				var authRequest = new
				{
					login = _userAuth.Email,
					password = _userAuth.Password
				};

				var authText = JsonConvert.SerializeObject(authRequest);

				var authBuffer = Encoding.UTF8.GetBytes(authText);

				// POSTs {login, password} as JSON to the API's /app/auth path and parses the
				// response body as an R7Token.
				byte[] data = client.UploadData(_api + "/app/auth", "POST", authBuffer);

				var result = JsonConvert.DeserializeObject<R7Token>(Encoding.UTF8.GetString(data));

				_token = result;
				return result;
			}
		}

		public string Get(string id)
		{
			using (var client = GetClient(Auth().AccessToken))
			{
				string path = _api + "/app/sku/data?search=1&page=0";
				var rawBytes = client.DownloadData(path);
				dynamic obj = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(rawBytes));

				var oo = obj?.content;
				if (oo != null)
				{
					foreach (var o in oo)
					{
						if(o.code == "id")
						{

						}
					}
				}


				return string.Empty;
			}
		}

		public string CreateLicense(int tenantId, int quantity, string sku)
		{
			// The tenant id maps to a user id through the tenant repository. If that user cannot
			// be loaded, the method throws InvalidDataException before any HTTP call.
			var userId = _tenantRepository.GetByTenantId(tenantId);
			var user = _userRepository.Get(userId);

			if (user == null)
			{
				throw new InvalidDataException($"User not found {userId}");
			}

			// A null email or phone is replaced with a fixed placeholder value. The name is first
			// name and surname joined by a space, and the start date is the current UTC time.
			var request = new CreateLicenseRequest()
			{
				quantity = quantity,
				customerEmail = user.Email ?? "customer@example.com",
				customerName = user.Contact.FirstName + " " + user.Contact.Surname,
				customerPhone = user.Contact.PhoneNumber ?? "79000000000",
				sku = sku,
				startDate = DateTime.UtcNow,
				type = 0
			};

			using (var client = GetClient(Auth().AccessToken))
			{
				var authText = JsonConvert.SerializeObject(request);
				var authBuffer = Encoding.UTF8.GetBytes(authText);
				string path = _api + "/app/payment/license/issue";
				var rawBytes = client.UploadData(path, "POST", authBuffer);

				dynamic obj = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(rawBytes));

				// Returns the keyGuid field of the JSON response, or null when the body
				// deserializes to null.
				return obj?.keyGuid;
			}
		}

		public CreateLicenseResult DownloadLicense(string id)
		{
			// A null or empty id is rejected before authentication or any request.
			if (string.IsNullOrEmpty(id))
			{
				throw new InvalidDataException("Id can not be empty");
			}

			using (var client = GetClient(Auth().AccessToken))
			{
				// The id is added to the path as given, with no URL encoding.
				string path = _api + "/app/payment/license/" + id + "/download";
				var rawBytes = client.DownloadData(path);

				var result = JsonConvert.DeserializeObject<CreateLicenseResult>(Encoding.UTF8.GetString(rawBytes));				

				return result;
			}
		}

		/// <summary>
		/// The Authorization header holds the raw token with no scheme prefix; the caller owns and
		/// disposes the returned client.
		/// </summary>
		private static System.Net.WebClient GetClient(string token)
		{
			return new System.Net.WebClient
			{
				Headers =
				{
					["Authorization"] = token,
					["Content-Type"] = "application/json"
				}
			};
		}
	}
}
