/*
 * Prices tariff purchases for a tenant, records them as payment orders, registers them with the
 * YooKassa gateway through the Yandex.Checkout.V3 client and applies them to the tenant's quota.
 * CalcPayment is the shared core. It validates the request and writes quantity, disk size and an
 * idempotence code back onto the request. It then prices the request, finds the tenant's current
 * paid quota and turns the unused part of that quota into extra days. CreatePayment saves the
 * order, sends it to the gateway and saves the returned id, confirmation data and status, while
 * HandPayment skips the gateway and calls Process directly. Process reads the request back from
 * the order's Json, recalculates, updates or creates the tenant quota, writes a tariff history row
 * and publishes a license e-mail message. Status refreshes and cashless requests are only
 * published as bus messages here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using Yandex.Checkout.V3;
using Client = Yandex.Checkout.V3.Client;
using PaymentOrder = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder;
using PaymentStatus = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus;
using IPaymentTariffRepository = TORTELIO.Storage.Server.Contracts.Payments.Repositories.IPaymentTariffRepository;

namespace TORTELIO.Payments.Services
{
	
	public sealed class YooKassaPaymentService : IPaymentService
	{
		private readonly YooKassaConfiguration _configuration;
		private readonly ITenantRepository _tenantRepository;
		private readonly IMessageSettingsService _messageSettingsService;
		private readonly IUserRepository _userRepository;
		private readonly ICustomerRepository _customerRepository;
		private readonly IUserAccessConfiguration _accessConfiguration;
		private readonly ILogger _logger;
		/// <summary>
		/// Tariff ids -11 to -1; CalcPayment skips any existing quota whose TariffId is in this
		/// list.
		/// </summary>
		private int[] _excludeTenants = new int[] { -11, -10, -9, -8, -7, -6, -5, -4, -3, -2, -1 };
		private readonly IPaymentTariffRepository _paymentTariffRepository;
		private readonly ITenantQuotaRepository _tenantQuotaRepository;
		private readonly Bralanor.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus _singleRmqBus;
		private readonly IPaymentOrderRepository _paymentOrderRepository;

		/// <summary>
		/// Only stores the dependencies; the logger is created from the factory under this class's
		/// category.
		/// </summary>
		public YooKassaPaymentService(YooKassaConfiguration configuration,
			ITenantRepository tenantRepository,
			IMessageSettingsService messageSettingsService,
			IUserRepository userRepository,
			ILoggerFactory logger,
			ICustomerRepository customerRepository,
			IUserAccessConfiguration accessConfiguration,
			IPaymentTariffRepository paymentTariffRepository,
			ITenantQuotaRepository tenantQuotaRepository,
			Bralanor.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus singleRmqBus,
			IPaymentOrderRepository paymentOrderRepository)
		{
			_configuration = configuration;
			_tenantRepository = tenantRepository;
			_messageSettingsService = messageSettingsService;
			_userRepository = userRepository;
			_customerRepository = customerRepository;
			_accessConfiguration = accessConfiguration;
			_logger = logger.CreateLogger<YooKassaPaymentService>();
			_paymentTariffRepository = paymentTariffRepository;
			_tenantQuotaRepository = tenantQuotaRepository;
			_singleRmqBus = singleRmqBus;
			_paymentOrderRepository = paymentOrderRepository;
		}

		/// <summary>
		/// Builds a fresh AsyncClient on each call. A synchronous Client is created only to derive
		/// the API URL, the Authorization header and the User-Agent from ShopId and SecretCode, and
		/// these are copied onto a new HttpClient. Callers wrap the result in using, so it is
		/// disposed after each request.
		/// </summary>
		private AsyncClient CreateAsyncClient()
		{
			var syncClient = new Client(_configuration.ShopId.ToString(), _configuration.SecretCode);
			var httpClient = new System.Net.Http.HttpClient();
			httpClient.BaseAddress = new Uri(syncClient.ApiUrl);
			httpClient.DefaultRequestHeaders.Add("Authorization", syncClient.Authorization);
			
			// The User-Agent is added only when the sync client provides one.
			if (!string.IsNullOrEmpty(syncClient.UserAgent))
			{
				httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(syncClient.UserAgent);
			}

			return new AsyncClient(httpClient);
		}

		/// <summary>
		/// Applies an order to the tenant. The tariff comes from paymentOrder.Type, where
		/// CalcPayment stores the tariff id, and the original request is read back from
		/// paymentOrder.Json.
		/// </summary>
		public void Process(TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder paymentOrder)
		{
		
			var tariffId = paymentOrder.Type;
			var userId = paymentOrder.UserId;

			var tariff = _paymentTariffRepository.GetById(tariffId);
			_logger.LogInformation($"Cloud Generate license fo userId {userId}; {tariff.PeriodType};");
			_logger.LogInformation($"Request for userId {userId}; {tariff.PeriodType}; Json:{paymentOrder.Json}");
			var request = JsonConvert.DeserializeObject<PaymentRequest>(paymentOrder.Json);

			// When the stored Json yields no request, nothing is changed and only a warning is
			// logged.
			if (request == null)
			{
				_logger.LogWarning($"request is null or empty:{paymentOrder.Id}");
				return;
			}

			var userLocalId = _tenantRepository.GetByTenantId(userId);
			var user = _userRepository.Get(userLocalId);
			var dateStarted = DateTime.UtcNow;
			var customer = _customerRepository.Get(user.CustomerId);
			
			// CalcPayment runs again on the deserialized request, so it rewrites Quantity,
			// DiskSpaceGb and IdempontenceCode and rescans the tenant's quotas at the current
			// time. Of its result, CurrentTariff, Days, AdditionalDays and Amount feed the quota
			// and history.
			var payment = CalcPayment(request);

			var stamp = tariff.GetEndDate();
			
			_logger.LogInformation(
				$"payment calc Id:{payment.Id};AdditionalDays:{payment.AdditionalDays};endDate:{stamp};Amount:{payment.Amount};{payment.Remaining};{payment.Days};{payment.Description}");
			// The new end date is the tariff's own end date pushed out by the credit from the old
			// tariff; for example, 15.5 additional days moves it by 15.5 days.
			if(payment.AdditionalDays>0)
			{
				stamp = stamp.AddDays(payment.AdditionalDays);
			}
			
			// The message is built before anything is saved, so a missing customer throws
			// InvalidDataException before the quota changes.
			var notification = GetCloudLicenseMessage(user);

			// CurrentTariff is null when CalcPayment found no live paid quota, which selects the
			// create branch; otherwise the existing quota record is updated.
			var quota = payment.CurrentTariff;

			var totalPrice = tariff.CalcDiskPrice(request.DiskSpaceGb);
			TenantQuota newQuota = null;
			if (quota == null)
			{
				// MaxTotalSize is DiskSpaceGb times 1024; for example, 10 gives 10240, and for
				// CloudCorporative it is multiplied again by the user count.
				newQuota = new TenantQuota
				{
					TenantId = userId,
					TariffId = tariff.Id,
					Stamp = stamp,
					Quantity = tariff.Period,
					Comment = "Generated",
					CreateOn = dateStarted,
					Name = customer.Alias,
					ActiveUsers = request.Quantity,
					MaxFileSize = 100,
					MaxTotalSize = request.DiskSpaceGb * 1024,
					Visible = TenantQuotaState.Active,
					Price = (double)(tariff.Price),
					TotalPrice = totalPrice,
				};

				if (tariff.Type == PaymentTariffType.CloudCorporative)
				{
					newQuota.MaxTotalSize = newQuota.MaxTotalSize * request.Quantity;
				}
			}
			else
			{
				// The current tariff entry gets the new period only in memory. It is not passed to
				// Save here, but it supplies the dates and TariffId of the history row.
				quota.Stamp = stamp;
				quota.CreateOn = stamp.AddDays(-payment.Days);
				// The tenant's total quota record is fetched again and is the object actually
				// saved; without it the payment is rejected.
				newQuota = _tenantQuotaRepository.GetByTenantId(quota.TenantId);
				if(newQuota == null)
				{
					throw new InvalidDataException($"Tariff quota not found tenant={quota.Id}");
				}
				newQuota.Price = (double)(tariff.Price);
				newQuota.TotalPrice = totalPrice;
				newQuota.MaxTotalSize = request.DiskSpaceGb * 1024;
				if(tariff.Type==PaymentTariffType.CloudCorporative)
				{
					newQuota.MaxTotalSize = newQuota.MaxTotalSize * request.Quantity;
				}
				
				newQuota.ActiveUsers = request.Quantity;
				newQuota.Stamp = stamp;
				// CreateOn is set back by the tariff's day count, so the period ends at stamp and
				// is exactly payment.Days long.
				newQuota.CreateOn = stamp.AddDays(-payment.Days);
				newQuota.TariffId = tariff.Id;
				
			}
			
			_logger.LogInformation(
				$"Tariff changed Id:{quota?.Id};stamp:{quota?.Stamp};ActiveUsers:{newQuota.ActiveUsers};Price:{newQuota.Price};MaxTotalSize:{newQuota.MaxTotalSize};{newQuota.TenantId}");
			// Save runs before the history row and the notification, so an exception in either
			// leaves the quota already saved.
			_tenantQuotaRepository.Save(newQuota);
			// History takes its dates and TariffId from the old tariff entry when one existed,
			// otherwise from the new quota; QuotaId is filled with the tenant id.
			var historyQuota = quota ?? newQuota;
			_paymentTariffRepository.SaveHistory(new TariffHistory
			{
				Amount = payment.Amount,
				StartDate = historyQuota.CreateOn,
				FinishDate = historyQuota.Stamp,
				IsActive = TariffHistoryState.Active,
				TenantId = newQuota.TenantId,
				TariffId = historyQuota.TariffId,
				QuotaId = newQuota.TenantId

			});
			
			// The license e-mail is published only after the quota and history are written.
			_singleRmqBus.Publish(notification);
		
		}

		/// <summary>
		/// Builds the activation e-mail from message settings with fallbacks; the customer is
		/// looked up only to check that it exists. The {{logo}} placeholder becomes the site URL
		/// plus a fixed logo path, and an empty html template stays empty.
		/// </summary>
		SendEmailNotificationMessage GetCloudLicenseMessage(TORTELIO.Storage.Server.Contracts.Models.User user)
		{
			var subject = _messageSettingsService.GetDefault("Notification.Subject.ActivationLicense", "TORTELIO cloud License");
			var html = _messageSettingsService.GetDefault("Notification.Html.ActivationLicense", "");
			var customer = _customerRepository.Get(user.CustomerId);
			if(customer==null)
			{
				throw new InvalidDataException($"Not found tenant {user.CustomerId}");
			}
			html = html.Replace("{{logo}}", _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) + "/source/shared/logo-r7space.png");

			return new SendEmailNotificationMessage
			{
				Subject = subject,
				HtmlBody = html,
				ToEmail = user.Email,
				ToName = user.Contact.FirstName
			};
		}

		/// <summary>
		/// Prices a request and returns an unsaved PaymentOrder. It also mutates the request
		/// (IdempontenceCode, Quantity, DiskSpaceGb), and that mutated request is what gets
		/// serialized into the order's Json, so callers reusing the request see the changes.
		/// </summary>
		public PaymentOrder CalcPayment(PaymentRequest request)
		{
			// A new idempotence code is made on each call, and CreatePayment passes it to the
			// gateway, so each calculation becomes a distinct gateway request.
			var idemnpotency = Guid.NewGuid();
			request.IdempontenceCode = idemnpotency.ToString();

			var tariff = _paymentTariffRepository.GetById(request.TariffId);
			if(tariff==null)
			{
				throw new InvalidDataException($"Tariff not found {request.TariffId}; for tenant: {request.UserId}");
			}
			var tenant = request.UserId ?? throw new InvalidDataException("UserId can not be null");
			// UserId is a tenant id; a local id of 0 means there is no such user.
			if (_tenantRepository.GetByTenantId(tenant) == 0)
			{
				throw new InvalidDataException($"User not found {tenant}; for tenant: {request.UserId}");
			}

			// A zero quantity is treated as one user, so the quantity multipliers below never
			// become zero because of it.
			if(request.Quantity==0)
			{
				request.Quantity = 1;
			}
			// Disk size is always taken from the tariff, replacing whatever the request carried;
			// CloudCorporative scales it by the user count.
			request.DiskSpaceGb = tariff.DiskSpace / 1024;
			if(tariff.Type == PaymentTariffType.CloudCorporative)
			{
				request.DiskSpaceGb = request.DiskSpaceGb * request.Quantity;
			}
			
			var totalPrice = tariff.CalcTotalPrice(request.DiskSpaceGb);

			// Example: totalPrice 500 and Quantity 3 give 1500; CloudBusiness ignores Quantity and
			// charges 500, and Free3000Files charges 0.
			var totalSum = totalPrice * request.Quantity;
			switch(tariff.Type)
			{
				case PaymentTariffType.Free3000Files:
					totalSum = 0;
					break;
				case PaymentTariffType.CloudBusiness:
					totalSum = totalPrice;
					break;
			}
			// Scans the tenant's tariff entries for the one to credit. An entry is taken only if
			// it has not expired, its TariffId is not excluded, its price is nonzero, its tariff
			// is not Free3000Files and the tenant has a total quota record. When several qualify,
			// the last one enumerated wins.
			var quotas = _tenantQuotaRepository.GetTariffByTenantId(tenant);
			TenantQuota currentQuota = null;
			TenantQuota quota = null;
			var createNewQuota = true;
			if (quotas != null)
			{
				foreach (var tenantQuota in quotas)
				{
					//skip expired or excluded tariffs
					if (tenantQuota.Stamp < DateTime.UtcNow || _excludeTenants.Any(x=>x==tenantQuota.TariffId))
					{
						continue;
					}

				//is actual tariff or payment tariff
				var newTotalQuota = _tenantQuotaRepository.GetByTenantId(tenantQuota.TenantId);
				if(newTotalQuota==null || tenantQuota.Price!=0)
					{
					var tariffquota = _paymentTariffRepository.GetById(tenantQuota.TariffId);
					// Free tariffs are only logged and never credited, so createNewQuota stays
					// true unless another entry qualifies.
					if(tariffquota != null && tariffquota.Type==PaymentTariffType.Free3000Files)
					{
						_logger.LogInformation(
							$"Free tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");

					}
					else if(newTotalQuota!=null)
					{
						_logger.LogInformation(
							$"Found tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
						quota = newTotalQuota;
						currentQuota = tenantQuota;
						createNewQuota = false;
					}
					else
					{
						_logger.LogWarning(
							$"Quota not found tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
					}
				}
			}
		}

			string description = $"{tariff.Name} Цена:{totalSum}";

			// An existing subscription may only grow: fewer users, or less disk per user than now,
			// is rejected with a StateError ApiException.
			if (quota != null)
			{
				if (quota.ActiveUsers>request.Quantity)
				{
					var messageUsers = $"Can not decrease active users count {quota.ActiveUsers} > {request.Quantity}";
					throw new ApiException(ApiStatusCode.StateError, messageUsers);
				}
				// Per-user disk in the old quota; for example, MaxTotalSize 20480 over 2 users
				// gives 10, so a request for 5 Gb is refused.
				var activeDiskSpace = quota.MaxTotalSize / quota.ActiveUsers / 1024;
				if (activeDiskSpace>request.DiskSpaceGb)
				{
					var messageUsers = $"Can not decrease disk space {activeDiskSpace} > {request.DiskSpaceGb} Gb";
					throw new ApiException(ApiStatusCode.StateError, messageUsers);
				}
			}
			

			var payment = new PaymentOrder
			{
				Amount = totalSum,
				Description = description
			};
			// OrderId gets its own GUID, separate from the idempotence code; GetPaymentByOrderId
			// and the gateway return URL use it.
			idemnpotency = Guid.NewGuid();
			payment.OrderId = idemnpotency.ToString();
			payment.UserId = tenant;
			// Type carries the tariff id, which Process reads back.
			payment.Type = request.TariffId;
			payment.Timestamp = DateTime.UtcNow;
			// ExternalId and ConfirmationToken stay empty until CreatePayment receives the gateway
			// response.
			payment.ExternalId = string.Empty;
			payment.ConfirmationToken = string.Empty;
			// Serialized after the mutations above, so Process later sees the normalized quantity
			// and disk size.
			payment.Json = JsonConvert.SerializeObject(request);
			payment.Days = tariff.GetDays();
			payment.CreateNewQuota = createNewQuota;
			payment.CurrentTariff = currentQuota;

			// currentQuota is always set together with quota, so it is non-null here.
			if (quota != null)
			{
				// Remaining whole days, rounded up when more than one extra hour is left: 10 days
				// 5 hours counts as 11, and 10 days 1 hour counts as 10.
				var diffInDays = currentQuota.Stamp - DateTime.UtcNow;
				var curDays = diffInDays.Days;
				if (diffInDays.Hours > 1)
				{
					curDays++;
				}
				
				// allDays is the full length of the old period in fractional days.
				var leftDays = currentQuota.Stamp - currentQuota.CreateOn;
				var allDays = leftDays.TotalDays;
				// Months are counted by calendar month only, so a period that starts and ends in
				// the same month gives 0 and no credit.
				var months = MonthDifference(currentQuota.Stamp, currentQuota.CreateOn);
				double ratio = (double)curDays / allDays;
				// Credit is the unused share times the old price times users times months; for
				// example, 15 of 30 days, Price 100, TotalPrice 50, 2 users and 1 month give 0.5 *
				// 150 * 2 * 1 = 150.
				var totalCur = ratio * (quota.Price + quota.TotalPrice) * quota.ActiveUsers * months;
				payment.Remaining = totalCur;
				payment.Remaining = Math.Round(payment.Remaining, 2);
				if (payment.Remaining > 0)
				{
					payment.Description = $"{payment.Description}. Остаток {payment.Remaining}";
					// Credit turned into a fraction of the new order's price, e.g. 300 / 600 =
					// 0.5, then scaled by the tariff's days into extra days. A zero totalSum gives
					// no extra days.
					double days = totalSum > 0 ? (payment.Remaining / totalSum) : 0;
					// With payment.Days 30 and the 0.5 above this gives 15 extra days, which
					// Process adds to the end date.
					payment.AdditionalDays = payment.Days * days;
				}
			}
			return payment;
		}

		/// <summary>
		/// Manual path that activates a tariff without the gateway. The caller's Token must be
		/// nonempty and equal to the configured one, or AccessViolationException is thrown. The
		/// order is saved, then Process applies it at once, recalculating from the stored Json.
		/// </summary>
		public TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder HandPayment(PaymentRequest payment)
		{
			if (_accessConfiguration.Token!=payment.Token || string.IsNullOrEmpty(payment.Token))
			{
				throw new AccessViolationException("Access rights");
			}
			
			var paymentOrder = CalcPayment(payment);
			SavePayment(paymentOrder);
			Process(paymentOrder);

			return paymentOrder;
		}

		/// <summary>
		/// Calendar-month distance that ignores days; for example, first in month 3 of the next
		/// year and second in month 11 give (3 - 11) + 12 * 1 = 4.
		/// </summary>
		public static int MonthDifference(DateTime first, DateTime second)
		{
			return (first.Month - second.Month) + 12 * (first.Year - second.Year);
		}

		/// <summary>
		/// Requires an email and a phone, prices the request and publishes the order together with
		/// the request on the bus. The order is neither saved nor sent to the gateway here.
		/// </summary>
		public PaymentOrder CreatePayment(CashlessPaymentRequest request)
		{
			if(string.IsNullOrEmpty(request.Email))
			{
				throw new InvalidDataException("Create payment email can not be empty");
			}
			if (string.IsNullOrEmpty(request.Phone))
			{
				throw new InvalidDataException("Create payment phone can not be empty");
			}

			var paymentOrder = CalcPayment(request);
			_singleRmqBus.Publish(new CashlessRequestMessage
			{
				PaymentOrder = paymentOrder,
				Request = request
			});

			return paymentOrder;
		}

		/// <summary>
		/// Gateway flow: the order is saved before the gateway call and again with the gateway's
		/// id, confirmation data and mapped status. If the call throws, the first saved copy keeps
		/// its empty ExternalId.
		/// </summary>
		public async Task<TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder> CreatePayment(PaymentRequest request)
		{
			var payment= CalcPayment(request);

			SavePayment(payment);
			
			// A null UserId becomes -1 here, but CalcPayment has already rejected that case.
			var user = _userRepository.Get(_tenantRepository.GetByTenantId(request.UserId ?? -1));
			if (user == null)
			{
				throw new InvalidDataException($"User not found {request.UserId}");
			}

			using (var client = CreateAsyncClient())
			{
				var confirmationType = GetConfirmationType(request);
				// The amount is charged in RUB, and the same amount object is reused for the
				// single receipt line.
				var paymentAmount = new global::Yandex.Checkout.V3.Amount { Value = (decimal)payment.Amount, Currency = "RUB" };
				// Capture = true asks the gateway to capture the payment automatically once it is
				// confirmed, without a separate capture call.
				NewPayment newpayment = new NewPayment
				{
					Amount = paymentAmount,
					Capture = true,
					Description = payment.Description,
					Confirmation = new global::Yandex.Checkout.V3.Confirmation
					{
						// The confirmation type follows the request's client type; the return URL
						// is RedirectUrl formatted with the OrderId as {0}.
						Type = confirmationType,
						ReturnUrl = string.Format(_configuration.RedirectUrl, payment.OrderId)
					},
					Receipt = new global::Yandex.Checkout.V3.Receipt
					{
						// The receipt goes to the user's e-mail; a missing phone falls back to a
						// fixed number.
						Email = user.Email,
						Phone = user.Contact.PhoneNumber ?? "79000000000",

						Items = new List<ReceiptItem>
						{
							new ReceiptItem
							{
								Amount = paymentAmount,
								Description = payment.Description,
								Quantity = decimal.One,
								PaymentMode = PaymentMode.FullPayment,
								PaymentSubject = PaymentSubject.Service,
								VatCode = VatCode.NoVat
							}
						}
					}
				};
				_logger.LogInformation("Payment: " + JsonConvert.SerializeObject(newpayment));
				// The idempotence code set by CalcPayment is the gateway idempotence key; it is
				// regenerated on every CalcPayment, so each CreatePayment call makes a new gateway
				// payment.
				var result = await client.CreatePaymentAsync(newpayment, request.IdempontenceCode);
				payment.ExternalId = result.Id;
				// Either confirmation value may be null; nulls are stored as empty strings.
				payment.Url = result.Confirmation.ConfirmationUrl ?? string.Empty;
				payment.ConfirmationToken = result.Confirmation.ConfirmationToken ?? string.Empty;
				payment.Status = MapStatus(result.Status);
				SavePayment(payment);
				return payment;
			}
		}

		/// <summary>
		/// Logs the order and stores it, passing back the repository's return value.
		/// </summary>
		private PaymentOrder SavePayment(PaymentOrder payment)
		{
			_logger.LogInformation($"Save payment: {payment.Id};OrderId:{payment.OrderId};{payment.Status}");

			return _paymentOrderRepository.Save(payment);
		}

		/// <summary>
		/// Embedded is the default, so any request type other than Mobile or Wap gets embedded
		/// confirmation.
		/// </summary>
		private static global::Yandex.Checkout.V3.ConfirmationType GetConfirmationType(PaymentRequest request)
		{
			var cType = ConfirmationType.Embedded;
			switch (request.Type)
			{
				case PaymentRequestType.Embedded:
					cType = ConfirmationType.Embedded;
					break;
				case PaymentRequestType.Mobile:
					cType = ConfirmationType.External;
					break;
				case PaymentRequestType.Wap:
					cType = ConfirmationType.Redirect;
					break;
			}
			
			return cType;
		}

		public List<TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder> GetPaymentHistory(int userId, PaymentStatus? status = null)
		{
			return _paymentOrderRepository.GetByUserId(userId, status);
		}

		/// <summary>
		/// Returns the stored order as it is; RefreshPayment only queues a refresh message, so the
		/// returned status may be older than the gateway's.
		/// </summary>
		public TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder GetPaymentById(long id)
		{
			var payment = _paymentOrderRepository.GetId(id);

			if (payment != null)
			{
				return RefreshPayment(payment);
			}

			throw new EntryPointNotFoundException($"External id not found {id}");
		}

		/// <summary>
		/// Values are flattened into Json before saving, and the result is always true.
		/// </summary>
		public bool SetPaymentDetails(PaymentDetails payment)
		{
			payment.Json = JsonConvert.SerializeObject(payment.Values);
			_paymentOrderRepository.Save(payment);
			return true;
		}

		/// <summary>
		/// Inverse of SetPaymentDetails: Json is parsed back into Values.
		/// </summary>
		public PaymentDetails GetPaymentDetails(int userId)
		{
			var details = _paymentOrderRepository.GetPaymentDetailsId(userId);
			details.Values = JsonConvert.DeserializeObject<List<PaymentDetailsParameter>>(details.Json);
			return details;
		}

		public List<TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder> GetPaymentsByStatus(PaymentStatus status)
		{
			return _paymentOrderRepository.GetByStatus(status);
		}
		
		/// <summary>
		/// Queues one refresh message per Pending order; no gateway call happens here.
		/// </summary>
		public void RefreshPaymentsByStatus()
		{
			var payments = _paymentOrderRepository.GetByStatus(PaymentStatus.Pending);
			foreach (var payment in payments)
			{
				Refresh(payment);
			}
		}

		/// <summary>
		/// Blocks on the async gateway call through Result, and the client is disposed once the
		/// status is mapped.
		/// </summary>
		public PaymentStatus GetPaymentStatus(string externalId)
		{
			using (var client = CreateAsyncClient())
			{
				var result = client.GetPaymentAsync(externalId);
				return MapStatus(result.Result.Status);
			}
		}
	
		/// <summary>
		/// Uses the same blocking pattern as GetPaymentStatus, asking the gateway to cancel and
		/// returning the mapped resulting status.
		/// </summary>
		public PaymentStatus CancelPayment(string externalId)
		{
			using (var client = CreateAsyncClient())
			{
				var result = client.CancelPaymentAsync(externalId);
				return MapStatus(result.Result.Status);
			}
		}

		private void Refresh(TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder payment)
		{
			_singleRmqBus.Publish(new RefreshPaymentMessage { PaymentOrder = payment });
		}

		/// <summary>
		/// Looks the order up by the gateway's payment id (ExternalId).
		/// </summary>
		public TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder GetPaymentById(string id)
		{
			var payment = _paymentOrderRepository.GetByExternalId(id);

			if (payment != null)
			{
				return RefreshPayment(payment);
			}

			throw new EntryPointNotFoundException("Extenal id not found " + id);
		}

		
		/// <summary>
		/// Looks the order up by the OrderId GUID set in CalcPayment.
		/// </summary>
		public TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder GetPaymentByOrderId(string id)
		{
			var payment = _paymentOrderRepository.GetByOrderId(id);

			if (payment != null)
			{
				return RefreshPayment(payment);
			}

			throw new EntryPointNotFoundException("Extenal id not found " + id);
		}

		public TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder RefreshPayment(TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentOrder payment)
		{
			Refresh(payment);
			return payment;
		}

		/// <summary>
		/// Any status without a case here maps to Pending.
		/// </summary>
		static TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus MapStatus(global::Yandex.Checkout.V3.PaymentStatus paymentStatus)
		{
			var status = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus.Pending;
			switch (paymentStatus)
			{
				case global::Yandex.Checkout.V3.PaymentStatus.Canceled:
					status = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus.Canceled;
					break;
				case global::Yandex.Checkout.V3.PaymentStatus.Pending:
					status = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus.Pending;
					break;
				case global::Yandex.Checkout.V3.PaymentStatus.WaitingForCapture:
					status = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus.WaitingForCapture;
					break;
				case global::Yandex.Checkout.V3.PaymentStatus.Succeeded:
					status = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus.Succeeded;
					break;
			}

			return status;
		}
	}
}
