/*
 * Serves HTTP endpoints that list, check, activate and deactivate product licenses, combining
 * locally stored license records with calls to a remote licensing service whose base address is
 * read once in the constructor. Listing and activation scope records through GetLicenseDatas: to
 * the caller's customer, and to the caller's own licenses for non-admins. Activation checks the
 * tenant's tariff, quota and an optional activation code, posts the request to the remote service,
 * decodes the Base64 JSON payload it returns into LicenseInternalObject, then saves a LicenseData
 * row. The activation-code endpoints query the remote service through CheckCodeLocal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Licenses;
using TORTELIO.Storage.Server.Services.Impl.Helpers.ASC.FederatedLogin.Helpers;
using static TORTELIO.Storage.Server.Common.Consts.ApiStatusCode;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	[Authorize]
	[Route("api/v1/[controller]")]
	public class LicensesController : BaseController
	{
		private readonly ILicenseRepository _licenseRepository;
		private readonly ITenantQuotaRepository _tenantQuotaRepository;
		private readonly IPaymentTariffRepository _paymentTariffRepository;
		/// <summary>
		/// Base address of the remote licensing service, taken from the message settings key with a
		/// built-in fallback; each remote path is appended to it.
		/// </summary>
		private readonly string _url;

		public LicensesController(ILicenseRepository licenseRepository, ITenantQuotaRepository tenantQuotaRepository, IPaymentTariffRepository paymentTariffRepository, IMessageSettingsService messageSettingsService) : base()
		{
			_licenseRepository = licenseRepository;
			_tenantQuotaRepository = tenantQuotaRepository;
			_paymentTariffRepository = paymentTariffRepository;
			_url = messageSettingsService.GetDefault("space.license.url", "https://licensing.example");
		}

		/// <summary>
		/// Filters run before Total is taken, so Total counts every match rather than the page. For
		/// example, 45 matches with offset 40 and count 20 return 5 licenses and Total 45.
		/// </summary>
		[HttpGet]
		public IActionResult Get(int offset = 0, int count = 20, LicenseStatus? status = null, string query = null)
		{
			var currentUser = CurrentUser;
			var licenseDatas = GetLicenseDatas(currentUser);
			if (status.HasValue)
			{
				licenseDatas = licenseDatas.Where(x => x.Status == status.Value).ToList();
			}

			if (!string.IsNullOrWhiteSpace(query))
			{
				// Case-insensitive substring match over many text fields; see IsLike.
				licenseDatas = licenseDatas.Where(x => IsLike(query, x)).ToList();
			}

			var total = licenseDatas.Count;
			var resultLicenses = licenseDatas.Skip(offset).Take(count);

			return Ok(new { Licenses = resultLicenses, Total = total });
		}

		/// <summary>
		/// Admins get every license of their customer; other users get only the licenses they own.
		/// </summary>
		private List<LicenseData> GetLicenseDatas(Contracts.Models.User currentUser)
		{
			var licenseDatas = _licenseRepository.Get(currentUser.CustomerId);
			if (!currentUser.IsAdmin())
			{
				licenseDatas = licenseDatas.Where(x => x.OwnerId == currentUser.Id).ToList();
			}
			return licenseDatas;
		}

		/// <summary>
		/// Anonymous device check: the key must exist and its stored MachineId must equal
		/// machineId, otherwise NotFound.
		/// </summary>
		[AllowAnonymous]
		[Route("Check")]
		[HttpGet]
		public IActionResult Get(string key, string machineId)
		{
			var license = _licenseRepository.Get(key);
			if (license == null || license.MachineId != machineId)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"License not found {key}; {machineId}");
			}

			// The stored Data is the Base64 JSON payload returned by the remote service at
			// activation.
			var dataDecode = WebHelper.FromBase64(license.Data);
			var data = JsonConvert.DeserializeObject<LicenseInternalObject>(dataDecode);

			// Valid needs both Activated status and an end date strictly after the current UTC
			// time; a null end_date makes the comparison false, so such a license reports invalid.
			return Ok(new { dateTo = data.end_date, valid = license.Status == LicenseStatus.Activated && data.end_date > DateTime.UtcNow });
		}

		/// <summary>
		/// A code already stored locally is rejected with Conflict. Otherwise it is posted to the
		/// remote apply endpoint and its details are fetched. It is saved for the caller only when
		/// the apply response reports Activate.
		/// </summary>
		[Route("ApplyCode")]
		[HttpGet]
		public IActionResult ApplyCode(string code)
		{
			var licenseCheck = _licenseRepository.GetByCode(code);
			if (licenseCheck != null)
			{
				throw new ApiException(ApiStatusCode.Conflict, $"Code already activated {code}");
			}
			var result = RequestHelper.PerformRequest($"{_url}/app/licenses/activationCode/apply", "application/json; charset=utf-8", "POST", JsonConvert.SerializeObject(new { code }), null, 2000);

			var license = CheckCodeLocal(code);
			var parseResult = JsonConvert.DeserializeObject<LicenseCodeApplyResponse>(result);
			if (!parseResult.Activate)
			{
				return Ok(parseResult); // Код в процессе активации
			}

			// The fetched code record must carry a non-blank Code; the raw apply response is
			// included in the error.
			if (string.IsNullOrWhiteSpace(license.Code))
			{
				throw new ApiException(ApiStatusCode.BadRequest, $"Return empty code {code}; {result}");
			}

			var currentUser = CurrentUser;
			license.CustomerId = currentUser.CustomerId;
			license.OwnerId = currentUser.Id;
			_licenseRepository.Save(license);

			return Ok(license);
		}

		[AllowAnonymous]
		[Route("CheckCode")]
		[HttpGet]
		public IActionResult CheckCode(string code)
		{
			return Ok(CheckCodeLocal(code));
		}

		/// <summary>
		/// The code is escaped and a null becomes empty, so the request path stays well formed.
		/// </summary>
		private LicenseCode CheckCodeLocal(string code)
		{
			var result = RequestHelper.PerformRequest($"{_url}/app/licenses/activationCode/{Uri.EscapeDataString(code ?? string.Empty)}", "application/json; charset=utf-8", "GET", null, null, 2000);
			var license = JsonConvert.DeserializeObject<LicenseCode>(result);

			return license;
		}

		/// <summary>
		/// The query is lowercased once and each field inside CompareString, so "WIN" matches an
		/// OperatingSystem of "Windows 10". Data holds the Base64 payload, so matches on it are
		/// against encoded text.
		/// </summary>
		private static bool IsLike(string query, LicenseData x)
		{
			var q = query.ToLowerInvariant();
			return CompareString(x.Data, q)
				   || CompareString(x.ProductType, q)
				   || CompareString(x.ProductVersion, q)
				   || CompareString(x.FileName, q)
				   || CompareString(x.MachineHostname, q)
				   || CompareString(x.GroupId, q)
				   || CompareString(x.OperatingSystem, q)
				   || CompareString(x.InstallationGuid, q)
				   || CompareString(x.MachineIp, q)
				   || CompareString(x.SubscriptionId, q)
				   || CompareString(x.MachineId, q);
		}

		private static bool CompareString(string x, string ilike)
		{
			// Null fields never match.
			if (x == null)
			{
				return false;
			}
			return x.ToLowerInvariant().Contains(ilike);
		}

		/// <summary>
		/// Admin only. The id is looked up only among the caller's customer licenses, so ids of
		/// other customers give NotFound. The list returned holds the same object whose status was
		/// changed here.
		/// </summary>
		[Route("Deactivate")]
		[HttpPut]
		public IActionResult Deactivate(long id)
		{
			var currentUser = CurrentUser;
			CheckIsAdmin(currentUser);
			var licenses = _licenseRepository.Get(currentUser.CustomerId);
			var license = licenses.FirstOrDefault(x => x.Id == id);
			if (license == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"license not found {id}");
			}

			license.Status = LicenseStatus.Disabled;
			// Every ".lic" occurrence is removed from the file name before sending, e.g. "a1.lic"
			// becomes "a1".
			var result = RequestHelper.PerformRequest($"{_url}/app/licenses/disable", "application/json; charset=utf-8", "POST", JsonConvert.SerializeObject(new { fileName = license.FileName.Replace(".lic", "") }), null, 2000);
			_licenseRepository.UpdateStatus(license);

			return Ok(licenses);
		}

		/// <summary>
		/// The order matters: tariff check, ownership check, quota check, remote activation, code
		/// usage, then local save.
		/// </summary>
		[HttpPost]
		[Route("Activate")]
		public IActionResult Activate([FromBody] LicenseActivateRequest request)
		{
			var currentUser = CurrentUser;
			// Normalised before the request is serialised, so the remote service receives ""
			// rather than null.
			request.groupId = request.groupId ?? "";

			var tenantQuota = _tenantQuotaRepository.GetByTenantId(currentUser.CustomerId);
			var paymentTariff = _paymentTariffRepository.GetById(tenantQuota.TariffId);
			var code = _licenseRepository.GetByUserId(currentUser.Id, request.productType);
			// On a Trial tariff the caller may activate only while holding an activation code for
			// this product type.
			if (paymentTariff.Type == TORTELIO.Payments.Contracts.Entities.PaymentTariffType.Trial && code == null)
			{
				throw new ApiException(ApiStatusCode.BadRequest, $"Your tariff is not support this method TariffId:{tenantQuota.TariffId};TenantId:{tenantQuota.TenantId}");
			}

			var licenseDatas = GetLicenseDatas(currentUser);
			// An activated license for this machine and product owned by someone else is a
			// conflict; reactivation by the same owner passes.
			var serverLicense = _licenseRepository.Get(request.machineID, request.productType).FirstOrDefault(x => x.Status == LicenseStatus.Activated);
			if (serverLicense != null && serverLicense.OwnerId != currentUser.Id)
			{
				throw new ApiException(ApiStatusCode.Conflict, "License already active for another user machineID:" + request.machineID + ",productType:" + request.productType);
			}

			var availableLicenses = licenseDatas.Where(x => x.ProductType == request.productType && x.Status == LicenseStatus.Activated).ToList();
			var currentDevice = licenseDatas.FirstOrDefault(x => x.MachineId == request.machineID);
			// True only when activated licenses of this product exceed Quantity. With Quantity 3,
			// four activated gives true and exactly three gives false; a true result then needs a
			// code with UsageCount below AvailableActivations.
			var isNewLicense = availableLicenses.Count > tenantQuota.Quantity;
			if (isNewLicense)
			{
				if (code == null || code.UsageCount >= code.AvailableActivations)
				{
					throw new ApiException(ApiStatusCode.Conflict, $"To many license already  active:{availableLicenses.Count};Quantity:{tenantQuota.Quantity};,productType:{request.productType}");
				}
			}

			var result = RequestHelper.PerformRequest($"{_url}/app/licenses/activate", "application/json; charset=utf-8", "POST", JsonConvert.SerializeObject(request), null, 2000);

			LicenseInternalObject data = null;
			var lic = JsonConvert.DeserializeObject<LicenseActivateAnswer>(result);
			// Without a payload, Connections falls back to 0 and the key and dates stay null.
			if (lic.data != null)
			{
				data = JsonConvert.DeserializeObject<LicenseInternalObject>(WebHelper.FromBase64(lic.data));
			}

			// Code usage is recorded only after the remote call returned, and code is non-null
			// here because the quota check above threw otherwise.
			if (isNewLicense)
			{
				_licenseRepository.Activate(code.Code);
			}

			var license = new LicenseData
			{
				CustomerId = currentUser.CustomerId,
				OwnerId = currentUser.Id,
				InstallationGuid = request.installationGuid,
				MachineHostname = request.machineHostname,
				MachineId = request.machineID,
				MachineIp = request.machineIP,
				OperatingSystem = request.operatingSystem,
				ProductType = request.productType,
				ProductVersion = request.productVersion,
				SubscriptionId = request.subscriptionId,
				Data = lic.data,
				FileName = lic.fileName,
				GroupId = request.groupId ?? "",
				Status = LicenseStatus.Activated,
				Connections = data?.connections ?? 0,
				EndDate = data?.end_date,
				Key = data?.key_guid,
				StartDate = data?.start_date
			};
			// The caller's existing record for the same machine lends its Id to the new record;
			// this match uses MachineId only, not product type.
			if (currentDevice != null)
			{
				license.Id = currentDevice.Id;
			}

			try
			{
				_licenseRepository.Save(license);
			}
			catch (Exception ex)
			{
				// A unique-index violation on product type and machine, detected by the exception
				// message text, becomes Conflict; any other failure is rethrown unchanged.
				if (ex.Message.Contains("IDX_Licenses-ProductType-MachineId"))
				{
					throw new ApiException(ApiStatusCode.Conflict, "License already active for another user machineID:" + request.machineID + ",productType:" + request.productType, ex);
				}

				throw;
			}
			return Ok(lic);
		}

		/// <summary>
		/// Non-admins get INVALID_ACTION.
		/// </summary>
		private static void CheckIsAdmin(Contracts.Models.User currentUser)
		{
			if (!currentUser.IsAdmin())
			{
				throw new ApiException(INVALID_ACTION, $"Activate license can only admin {currentUser.Id}");
			}
		}
	}

	/// <summary>
	/// Bound from the request body and serialised as-is to the remote service, so these property
	/// names become the JSON field names sent.
	/// </summary>
	public sealed class LicenseActivateRequest
	{
		public string installationGuid { get; set; }
		public string machineHostname { get; set; }
		public string machineID { get; set; }
		public string machineIP { get; set; }
		public string operatingSystem { get; set; }
		public string productType { get; set; }
		public string productVersion { get; set; }
		public string subscriptionId { get; set; }
		public string groupId { get; set; }
	}

	/// <summary>
	/// Decoded activation payload; the snake_case names match the JSON keys it is deserialised
	/// from.
	/// </summary>
	public sealed class LicenseInternalObject
	{
		public string product_type { get; set; }
		public string company { get; set; }
		public string signature { get; set; }
		public int connections { get; set; }
		public string key_guid { get; set; }
		public DateTime? start_date { get; set; }
		public DateTime? end_date { get; set; }
	}

	/// <summary>
	/// Remote activation response: data is the Base64 payload stored in LicenseData, and fileName
	/// is later used by Deactivate.
	/// </summary>
	public sealed class LicenseActivateAnswer
	{
		public string data { get; set; }
		public string fileName { get; set; }
	}
}
