/*
 * Sells tariff plans through the YooKassa checkout API and applies paid plans to tenant quotas.
 * CalcPayment is the shared core: it validates and normalises the request, prices the tariff,
 * finds the tenant's current paid quota and credits its unused share, and returns an unsaved
 * PaymentOrder whose Json holds the normalised request. CreatePayment stores that order, registers
 * it with the provider and stores it again with the provider's id and confirmation data, while the
 * cashless overload publishes it on the bus instead. Process reads such an order back, recomputes
 * it, writes the quota and tariff history and publishes an activation email. Lookups by id publish
 * a refresh message rather than asking the provider directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Messages;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using Yandex.Checkout.V3;
using AmountCheckout = Yandex.Checkout.V3.Amount;
using client = Yandex.Checkout.V3.Client;
using PaymentStatus = Storage.Server.Contracts.Payments.Entities.PaymentStatus;
using CheckoutPaymentStatus = Yandex.Checkout.V3.PaymentStatus;

namespace Payments.Services
{
    public sealed class YooKassaPaymentService 
        : IPaymentService
    {
        private readonly YooKassaConfiguration _configuration;
        private readonly ITenantRepository _tenantRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserRepository _userRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IUserAccessConfiguration _accessConfiguration;
        private readonly ILogger _logger;
        private readonly IPaymentTariffRepository _paymentTariffRepository;
        private readonly ITenantQuotaRepository _tenantQuotaRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IPaymentOrderRepository _paymentOrderRepository;
        /// <summary>
        /// Tariff ids that CalcPayment skips when it searches for the tenant's current paid quota.
        /// A quota on any of these ids never becomes the base for the remaining-credit calculation
        /// or for the rules that forbid downgrades.
        /// </summary>
        private int[] _excludeTenants = new[] { -2, -3, -4, -5, -6, -7, -8, -9, -10, -11,-1 };

        public YooKassaPaymentService(YooKassaConfiguration configuration, ITenantRepository tenantRepository,
            IMessageSettingsService messageSettingsService,
            IUserRepository userRepository, ILoggerFactory logger, ICustomerRepository customerRepository,
            IUserAccessConfiguration accessConfiguration,
            IPaymentTariffRepository paymentTariffRepository, ITenantQuotaRepository tenantQuotaRepository,
            ISingleRmqBus singleRmqBus,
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
        /// Builds a provider client from the configured shop id and secret code, then copies its
        /// API url, Authorization header and optional user agent onto a new HttpClient. Each caller
        /// wraps the result in a using block, so the client lives for one call only.
        /// </summary>
        private AsyncClient CreateAsyncClient()
        {
            var client = new client(_configuration.ShopId.ToString(), _configuration.SecretCode);

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(client.ApiUrl);
            httpClient.DefaultRequestHeaders.Add("Authorization", client.Authorization);

            if (!string.IsNullOrEmpty(client.UserAgent))
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(client.UserAgent);
            }

            return new AsyncClient(httpClient);
        }
        
        /// <summary>
        /// Applies a paid order to the tenant. The order's Json is deserialized back into the
        /// request and priced again by CalcPayment, so the quota reflects the tariff and current
        /// quotas as they are now, not as they were when the order was created.
        /// </summary>
        public void Process(PaymentOrder paymentOrder)
        {
            var tariffId = paymentOrder.Type;
            var userId = paymentOrder.UserId;
            var tariff = _paymentTariffRepository.GetById(tariffId);
            _logger.LogInformation($"Cloud Generate license fo userId {userId}; {tariff.PeriodType};");

            _logger.LogInformation($"Request for userId {userId}; {tariff.PeriodType}; Json:{paymentOrder.Json}");

            // A null result ends the method after a warning, before any repository write or
            // message.
            var request = JsonConvert.DeserializeObject<PaymentRequest>(paymentOrder.Json);

            if (request == null)
            {
                _logger.LogWarning($"request is null or empty:{paymentOrder.Id}");
                return;
            }
            var tenantId = _tenantRepository.GetByTenantId(userId);
            var user = _userRepository.Get(tenantId);
            var now = DateTime.UtcNow;
            var customer = _customerRepository.Get(user.CustomerId);

            // This second CalcPayment call also gets a fresh idempotence code and order id, but
            // only its AdditionalDays, Days, Amount and CurrentTariff are used below.
            var payment = CalcPayment(request);
            var endDate = tariff.GetEndDate();
            _logger.LogInformation($"payment calc Id:{payment.Id};AdditionalDays:{payment.AdditionalDays};endDate:{endDate};Amount:{payment.Amount};{payment.Remaining};{payment.Days};{payment.Description}");
            
            // Unused value from the previous quota extends the new period. For example, a tariff
            // ending in 30 days plus 15 credited days gives an endDate 45 days away.
            if (payment.AdditionalDays > 0)
            {
                endDate = endDate.AddDays(payment.AdditionalDays);
            }

            // Built before any save so that a missing customer throws InvalidDataException before
            // the quota is written.
            var licenseMessage = GetCloudLicenseMessage(user);
            var quota = payment.CurrentTariff;
            var diskPrice = tariff.CalcDiskPrice(request.DiskSpaceGb);
            TenantQuota newQuota = null;
            // No current paid quota was found, so a new quota is created. MaxTotalSize is Quantity
            // × DiskSpaceGb × 1024; for example, 3 users on a 30 Gb request give 92160.
            if (quota == null)
            {
                newQuota = new TenantQuota()
                {
                    TenantId = userId,
                    TariffId = tariff.Id,
                    Stamp = endDate,
                    Quantity = tariff.Period,
                    Comment = "Generated",
                    CreateOn = now,
                    Name = customer.Alias,
                    ActiveUsers = request.Quantity,
                    MaxFileSize = 100,
                    MaxTotalSize = request.Quantity * request.DiskSpaceGb * 1024,
                    Visible = TenantQuotaState.Closed,
                    Price = (double)tariff.Price,
                    TotalPrice = diskPrice,
                };
            }
            else
            {
                // These edits change the listed quota held in the order. That object is not saved
                // here, and the stored values come from newQuota below.
                quota.Stamp = endDate;
                quota.CreateOn = endDate.AddDays(-payment.Days);
                // The quota row is looked up again by tenant; without it there is nothing to
                // update, so the method throws before saving anything.
                newQuota = _tenantQuotaRepository.GetByTenantId(quota.TenantId);
                if (newQuota == null)
                {
                    throw new InvalidDataException($"Tariff quota not found tenant={quota.Id}");
                }

                newQuota.Price = (double)tariff.Price;
                newQuota.TariffId = tariff.Id;
                newQuota.TotalPrice = diskPrice;
                newQuota.MaxTotalSize = request.Quantity * request.DiskSpaceGb *1024;
                newQuota.ActiveUsers = request.Quantity;
                newQuota.Stamp = endDate;
                // The new period starts payment.Days before endDate, so the extra days from
                // AdditionalDays push both ends forward.
                newQuota.CreateOn = endDate.AddDays(-payment.Days);
            }
            _logger.LogInformation($"Tariff changed Id:{quota?.Id};stamp:{quota?.Stamp};ActiveUsers:{newQuota.ActiveUsers};Price:{newQuota.Price};MaxTotalSize:{newQuota.MaxTotalSize};{newQuota.TenantId}");
            _tenantQuotaRepository.Save(newQuota);

            // The history row spans the saved quota's CreateOn to Stamp window and records the
            // amount computed by this call's CalcPayment.
            _paymentTariffRepository.SaveHistory(new TariffHistory()
            {
                Amount = payment.Amount,
                StartDate = newQuota.CreateOn,
                FinishDate = newQuota.Stamp,
                IsActive = TariffHistoryState.Active,
                TenantId = newQuota.TenantId,
                TariffId = newQuota.TariffId,
                QuotaId = newQuota.TenantId
            });
            
            // The email is published last, so it only goes out when the quota save and the history
            // save both returned without throwing.
            _singleRmqBus.Publish(licenseMessage);
        }

        private SendEmailNotificationMessage GetCloudLicenseMessage(User user)
        {
            // Subject and HTML body come from message settings, with fallbacks. If the body
            // setting is missing, the fallback is empty, and the logo replacement below then has
            // no effect.
            var licenseActivatedEmailSubject =
                _messageSettingsService.GetDefault("Notification.Subject.ActivationLicense", "TORTELIO cloud License");

            
            var licenseActivatedEmailBody =
                _messageSettingsService.GetDefault("Notification.Html.ActivationLicense", "");
            var costomer = _customerRepository.Get(user.CustomerId);
            if (costomer == null)
            {
                throw new InvalidDataException($"Not found tenant {user.CustomerId}");
            }

            // Any {{logo}} placeholder becomes the configured site url followed by a fixed logo
            // path.
            licenseActivatedEmailBody = licenseActivatedEmailBody.Replace("{{logo}}", _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) + "/source/shared/logo-r7space.png");

            var licenseActivatedMessage = new SendEmailNotificationMessage()
            {
                Subject = licenseActivatedEmailSubject,
                HtmlBody = licenseActivatedEmailBody,
                ToEmail = user.Email,
                ToName = user.Contact.FirstName,
            };
            return licenseActivatedMessage;
        }

        /// <summary>
        /// Validates and normalises the request in place, prices it, and computes credit from the
        /// tenant's current paid quota. It writes nothing to storage, and Process and HandPayment
        /// use the same path.
        /// </summary>
        public PaymentOrder CalcPayment(PaymentRequest request)
        {
            // A new key on every call. CreatePayment later passes it to the provider as the
            // idempotence key for the create request.
            var idempotenceCode = Guid.NewGuid().ToString();
            request.IdempontenceCode = idempotenceCode;
            var tariff = _paymentTariffRepository.GetById(request.TariffId);
            if (tariff == null)
            {
                throw new InvalidDataException($"Tariff not found {request.TariffId}; for tenant: {request.UserId}");
            }
            if (!request.UserId.HasValue)
            {
                throw new InvalidDataException($"UserId can not be null");
            }

            var tenantId = request.UserId.Value;
            // A result of 0 from the tenant lookup is treated as an unknown user.
            if (_tenantRepository.GetByTenantId(tenantId) == 0)
            {
                throw new InvalidDataException($"User not found {tenantId}; for tenant: {request.UserId}");
            }

            // A quantity of zero is treated as one seat, which keeps the price and the quota size
            // from becoming zero.
            if (request.Quantity == 0)
            {
                request.Quantity = 1;
            }

            // Disk size is always reset from the tariff, so a client-supplied DiskSpaceGb is
            // ignored. For PerGb tariffs it scales with seats; for example, 10 Gb per seat and 3
            // seats give 30.
            request.DiskSpaceGb = tariff.DiskSpace / 1024;
            if (tariff.Type == PaymentTariffType.PerGb)
            {
                request.DiskSpaceGb *= request.Quantity;
            }

            var totalPricePerOne = tariff.CalcTotalPrice(request.DiskSpaceGb);
            var totalPrice = totalPricePerOne * request.Quantity;
            // Test tariffs cost nothing. Nfr tariffs charge one seat's price whatever the
            // quantity.
            if (tariff.Type == PaymentTariffType.Test)
            {
                totalPrice = 0;
            } else if (tariff.Type == PaymentTariffType.Nfr)
            {
                totalPrice = totalPricePerOne;
            }
            
            // Every listed quota that passes the filters replaces the previous match, so the last
            // qualifying one in list order becomes the current tariff.
            var tariffQuotas = _tenantQuotaRepository.GetTariffByTenantId(tenantId);
            TenantQuota currentQuota = null;
            TenantQuota currentTariff = null;
            var createNewTariff = true;
            if (tariffQuotas != null)
            {
                foreach (var tenantQuota in tariffQuotas)
                {
                    // Expired quotas cannot carry remaining value.
                    if (tenantQuota.Stamp < DateTime.UtcNow)
                    {
                        continue;
                    }

                    if (_excludeTenants.Any(x => x == tenantQuota.TariffId))
                    {
                        continue;
                    }

                    var oldTariff = _tenantQuotaRepository.GetByTenantId(tenantQuota.TenantId);
                    // A zero-price listed quota is skipped when a stored quota exists for its
                    // tenant, so free periods give no credit.
                    if (oldTariff != null && tenantQuota.Price == 0)
                        continue;
                    var paymentTariff = _paymentTariffRepository.GetById(tenantQuota.TariffId);
                    // Quotas on test tariffs are also skipped; a tariff id with no record is not
                    // skipped on this check.
                    if (paymentTariff != null && paymentTariff.Type == PaymentTariffType.Test)
                    {
                        _logger.LogInformation($"Free tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
                        continue;
                    }

                    // currentTariff is the stored quota used for limits and prices, while
                    // currentQuota is the listed entry whose dates define the period.
                    if (oldTariff != null)
                    {
                        _logger.LogInformation($"Found tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
                        currentTariff = oldTariff;
                        currentQuota = tenantQuota;
                        createNewTariff = false;
                    }
                    else
                    {
                        _logger.LogWarning($"Quota not found tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
                    }

                }
            }

            var description = $"{tariff.Name} Цена:{totalPrice}";
            if (currentTariff != null)
            {
                // Downgrades are rejected with a Conflict. Neither the seat count nor the disk
                // space per seat may fall below the current values.
                if (currentTariff.ActiveUsers > request.Quantity)
                {
                    var message = $"Can not decrease active users count {currentTariff.ActiveUsers} > {request.Quantity}";
                    throw new ApiException(ApiStatusCode.Confilct, message);
                }

                // Disk per seat is derived from the stored total. For example, a MaxTotalSize of
                // 92160 with 3 users gives 30.
                var oldDisk = currentTariff.MaxTotalSize / currentTariff.ActiveUsers / 1024;
                if (oldDisk > request.DiskSpaceGb)
                {
                    var message = $"Can not decrease disk space {oldDisk} > {request.DiskSpaceGb} Gb";
                    throw new ApiException(ApiStatusCode.Confilct, message);
                }
                
            }
            // The request is serialized after all the edits above, so Process later reads the
            // normalised Quantity and DiskSpaceGb and not the client's values.
            var paymentOrder = new PaymentOrder()
            {
                Amount = totalPrice,
                Description = description,
                OrderId = Guid.NewGuid().ToString(),
                UserId = tenantId,
                Type = request.TariffId,
                Timestamp = DateTime.UtcNow,
                ExternalId = string.Empty,
                ConfirmationToken = string.Empty,
                Json = JsonConvert.SerializeObject(request),
                Days = tariff.GetDays(),
                CreateNewQuota = createNewTariff,
                CurrentTariff = currentQuota
            };
            if (currentTariff != null)
            {
                // Days left are whole days, plus one when the leftover hours component is 2 or
                // more. For example, 10 days 3 hours counts as 11.
                var left = currentQuota.Stamp - DateTime.UtcNow;
                int leftDays = left.Days;
                if (left.Hours > 1)
                {
                    leftDays++;
                }

                var days = currentQuota.Stamp - currentQuota.CreateOn;

                var daysTotal = days.TotalDays;
                // Months count calendar month boundaries between the period's creation and its
                // end, not elapsed time.
                var months = MonthDifference(currentQuota.Stamp, currentQuota.CreateOn);
                var percent = leftDays / daysTotal;
                // The credit is the share of the period still left × (Price + TotalPrice) × seats
                // × months. For example, 45 of 90 days left, prices 100 and 20, 2 users and 3
                // months give 0.5×120×2×3 = 360.
                paymentOrder.Remaining = percent *  (currentTariff.Price + currentTariff.TotalPrice) * currentTariff.ActiveUsers *  months;
                paymentOrder.Remaining = Math.Round(paymentOrder.Remaining, 2);
                if (paymentOrder.Remaining > 0)
                {
                    paymentOrder.Description = $"{paymentOrder.Description}. Остаток {paymentOrder.Remaining}";
                    if (totalPrice > 0)
                    {
                        // The credit is turned into extra days at the new tariff's daily rate. For
                        // example, 360 credit against a 720 price on a 30-day tariff gives 15
                        // AdditionalDays. A free new tariff gets no extra days.
                        var percentTariff = paymentOrder.Remaining / totalPrice;
                        paymentOrder.AdditionalDays = paymentOrder.Days * percentTariff;
                    }
                }

            }

            return paymentOrder;
        }

        /// <summary>
        /// Applies a tariff without the provider. The caller's token must be non-empty and must
        /// equal the configured access token; otherwise AccessViolationException is thrown.
        /// </summary>
        public PaymentOrder HandPayment(PaymentRequest payment)
        {
            if (_accessConfiguration.Token != payment.Token || string.IsNullOrEmpty(payment.Token))
            {
                throw new AccessViolationException("Access rights");
            }

            // The order is saved before Process, so a stored record exists even if applying the
            // quota then fails.
            var paymentOrder = CalcPayment(payment);
            SavePayment(paymentOrder);
            Process(paymentOrder);
            return paymentOrder;
        }

        /// <summary>
        /// Counts calendar months between the two dates and ignores the day. For example, March
        /// 2024 against November 2023 gives 3 − 11 + 12 × 1 = 4.
        /// </summary>
        public static int MonthDifference(DateTime first, DateTime second)
        {
            return first.Month - second.Month + 12 * (first.Year - second.Year);
        }

        /// <summary>
        /// Email and phone are both required. The computed order is not saved here; it is handed to
        /// bus consumers together with the original request.
        /// </summary>
        public PaymentOrder CreatePayment(CashlessPaymentRequest request)
        {
            if (string.IsNullOrEmpty(request.Email))
            {
                throw new InvalidDataException("Create payment email can not be empty");
            }
            if (string.IsNullOrEmpty(request.Phone))
            {
                throw new InvalidDataException("Create payment phone can not be empty");
            }
            var payment = CalcPayment(request);
            var message = new CashlessRequestMessage()
            {
                PaymentOrder = payment,
                Request = request,
            };
            _singleRmqBus.Publish(message);
            return payment;
        }

        /// <summary>
        /// Stores the order first so a record exists before the provider is called, then creates an
        /// immediately captured RUB payment and stores the provider's reply on the same order.
        /// </summary>
        public async Task<PaymentOrder> CreatePayment(PaymentRequest request)
        {
            var payment = CalcPayment(request);
            SavePayment(payment);

            // A missing UserId falls back to -1 here, although CalcPayment above has already
            // thrown for that case.
            var tenant = _tenantRepository.GetByTenantId(request.UserId ?? -1);
            var user = _userRepository.Get(tenant);
            if (user == null)
            {
                throw new InvalidDataException($"User not found {request.UserId}");
            }
            using (var client = CreateAsyncClient())
            {
                var type = GetConfirmationType(request);

                var amount = new AmountCheckout {Value = (decimal) payment.Amount, Currency = "RUB"};
                // The receipt has one service line whose amount equals the whole payment. The
                // return url is built by formatting the configured RedirectUrl with the order id.
                var paymentAqrint = new NewPayment
                {
                    Amount = amount,
                    Capture = true,
                    Description = payment.Description,
                    Confirmation = new Confirmation
                    {
                        Type = type,
                        ReturnUrl = string.Format(_configuration.RedirectUrl, payment.OrderId)

                    },
                    Receipt = new Receipt
                    {
                        Email = user.Email,
                        Phone = user.Contact.PhoneNumber ?? "79000000000",
                        Items = new List<ReceiptItem>
                        {
                            new()
                            {
                                Amount = amount,
                                Description = payment.Description,
                                Quantity = decimal.One,
                                PaymentMode = PaymentMode.FullPayment,
                                PaymentSubject = PaymentSubject.Service,
                                VatCode = VatCode.NoVat,
                            }
                        }
                    }
                };
                _logger.LogInformation("Payment: " + JsonConvert.SerializeObject(paymentAqrint));
                // The idempotence key from CalcPayment lets the provider treat a repeated request
                // with the same key as the same payment.
                var res = await client.CreatePaymentAsync(paymentAqrint, request.IdempontenceCode);
                payment.ExternalId = res.Id;
                payment.Url = res.Confirmation.ConfirmationUrl ?? string.Empty;
                payment.ConfirmationToken = res.Confirmation.ConfirmationToken ?? string.Empty;
                payment.Status = MapStatus(res.Status);
                // The second save records the external id, the confirmation url or token (empty
                // when the provider gives none) and the status mapped from the provider's status.
                SavePayment(payment);
                return payment;
            }
        }

        private PaymentOrder SavePayment(PaymentOrder payment)
        {
            _logger.LogInformation($"Save payment: {payment.Id};OrderId:{payment.OrderId};{payment.Status}");
            return _paymentOrderRepository.Save(payment);
        }

        /// <summary>
        /// Maps the request type to the provider's confirmation flow. Card and any unlisted type
        /// use External, External uses Redirect, and Manual uses Embedded.
        /// </summary>
        private static ConfirmationType GetConfirmationType(PaymentRequest request)
        {
            var type = ConfirmationType.External;
            switch (request.Type)
            {
                case PaymentRequestType.Card:
                    type = ConfirmationType.External;
                    break;
                case PaymentRequestType.External:
                    type = ConfirmationType.Redirect;
                    break;
                case PaymentRequestType.Manual:
                    type = ConfirmationType.Embedded;
                    break;
            }

            return type;
        }

        public List<PaymentOrder> GetPaymentHistory(int userId, PaymentStatus? status = null)
        {
            return _paymentOrderRepository.GetByUserId(userId, status);
        }

        /// <summary>
        /// Publishes a refresh message for a stored order and returns the order as loaded. An
        /// unknown id throws EntryPointNotFoundException.
        /// </summary>
        public PaymentOrder GetPaymentById(long id)
        {
            var payment = _paymentOrderRepository.GetId(id);
            if (payment != null)
            {
                return RefreshPayment(payment);
            }

            throw new EntryPointNotFoundException($"External id not found {id}");
        }

        /// <summary>
        /// The parameter list is flattened into Json before saving; GetPaymentDetails below
        /// reverses this.
        /// </summary>
        public bool SetPaymentDetails(PaymentDetails payment)
        {
            payment.Json = JsonConvert.SerializeObject(payment.Values);
            _paymentOrderRepository.Save(payment);
            return true;
        }

        public PaymentDetails GetPaymentDetails(int userId)
        {
            var payment = _paymentOrderRepository.GetPaymentDetailsId(userId);
            payment.Values = JsonConvert.DeserializeObject<List<PaymentDetailsParameter>>(payment.Json);
            return payment;
        }

        public List<PaymentOrder> GetPaymentsByStatus(PaymentStatus status)
        {
            return _paymentOrderRepository.GetByStatus(status);
        }

        /// <summary>
        /// Publishes one refresh message per pending order; a status change depends on whoever
        /// consumes those messages.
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
        /// Asks the provider directly and blocks on the result; the stored order is not updated.
        /// </summary>
        public PaymentStatus GetPaymentStatus(string externalId)
        {
            using (var client = CreateAsyncClient())
            {
                var payment = client.GetPaymentAsync(externalId).Result;
                return MapStatus(payment.Status);
            }
        }

        /// <summary>
        /// Cancels at the provider with no idempotence key, blocks on the result and returns the
        /// mapped status without saving it.
        /// </summary>
        public PaymentStatus CancelPayment(string externalId)
        {
            using (var client = CreateAsyncClient())
            {
                var response = client.CancelPaymentAsync(externalId, null).Result;
                return MapStatus(response.Status);
            }
        }

        private void Refresh(PaymentOrder payment)
        {
            var message = new RefreshPaymentMessage()
            {
                PaymentOrder = payment,
            };
            _singleRmqBus.Publish(message);
        }

        /// <summary>
        /// Same as the numeric overload, but looks the order up by the provider's payment id.
        /// </summary>
        public PaymentOrder GetPaymentById(string id)
        {
            var payment = _paymentOrderRepository.GetByExternalId(id);
            if (payment != null)
            {
                return RefreshPayment(payment);
            }

            throw new EntryPointNotFoundException("Extenal id not found " + id);
        }

        /// <summary>
        /// Looks the order up by the order id that CalcPayment generated and that is embedded in
        /// the return url.
        /// </summary>
        public PaymentOrder GetPaymentByOrderId(string id)
        {
            var payment = _paymentOrderRepository.GetByOrderId(id);
            if (payment != null)
            {
                return RefreshPayment(payment);
            }

            throw new EntryPointNotFoundException("External id not found " + id);
        }

        /// <summary>
        /// Only queues a refresh on the bus and returns the same instance unchanged.
        /// </summary>
        public PaymentOrder RefreshPayment(PaymentOrder payment)
        {
            Refresh(payment);
            return payment;
        }

        /// <summary>
        /// Maps provider statuses onto local ones; any status not listed maps to Pending.
        /// </summary>
        private static PaymentStatus MapStatus(CheckoutPaymentStatus paymentStatus)
        {
            var status = PaymentStatus.Pending;
            switch (paymentStatus)
            {
                case CheckoutPaymentStatus.Succeeded:
                    status = PaymentStatus.Ok;
                    break;
                case CheckoutPaymentStatus.Pending:
                    status = PaymentStatus.Pending;
                    break;
                case CheckoutPaymentStatus.Canceled:
                    status = PaymentStatus.Cancel;
                    break;
                case CheckoutPaymentStatus.WaitingForCapture:
                    status = PaymentStatus.WaitingForCapture;
                    break;
            }

            return status;
        }
    }
}
