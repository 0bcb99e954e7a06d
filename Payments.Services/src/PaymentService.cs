/*
 * Prices tariff purchases for tenants and applies them. CalcPayment validates a PaymentRequest and
 * normalizes its quantity and disk space. It then looks for the tenant's current paid quota and
 * builds a PaymentOrder holding the amount, the period days, the request serialized as JSON, and
 * any credit left on the current quota. Process later reads that JSON back, runs the calculation
 * again, creates or updates the TenantQuota, writes a TariffHistory row and publishes a
 * notification email. The CreatePayment overloads and HandPayment chain calculation, saving, and
 * then either the payment proxy, a bus message or immediate processing. Status refreshes are
 * published to the bus rather than checked here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.RabbitMq.Core.Extensions.AsyncContext;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Auth.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Messages;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories.Entities;
using TORTELIO.Storage.Server.Dal.Auth;
using Yandex.Checkout.V3;
using PaymentStatus = Storage.Server.Contracts.Payments.Entities.PaymentStatus;
using CheckoutPaymentStatus = Yandex.Checkout.V3.PaymentStatus;

namespace Payments.Services
{
    public sealed class PaymentService : IPaymentService
    {
        private readonly IPaymentServiceProxy _paymentProxy;
        private readonly ITenantRepository _tenantRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserRepository _userRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IUserAccessConfiguration _accessConfiguration;
        private readonly ILogger _logger;

        private readonly IPaymentTariffRepository _paymentTariffRepository;

        private readonly ITenantQuotaRepository _tenantQuotaRepository;

        /// <summary>
        /// Compared against TenantQuota.TariffId in CalcPayment's scan, not against a tenant id, so
        /// a quota on any of these eleven tariff ids is never chosen as the current tariff.
        /// </summary>
        private int[] _excludeTenants = new[] { -11, -10, -9, -8, -7, -6, -5, -4, -3, -2, -1 };

        private readonly ISingleRmqBus _singleRmqBus;

        private readonly IPaymentOrderRepository _paymentOrderRepository;

        /// <summary>
        /// Only stores the dependencies; the logger factory is used once, to create a logger whose
        /// category is this class.
        /// </summary>
        public PaymentService(IPaymentServiceProxy paymentProxy,
            ITenantRepository tenantRepository,
            IMessageSettingsService messageSettingsService,
            IUserRepository userRepository,
            ILoggerFactory logger,
            ICustomerRepository customerRepository,
            IUserAccessConfiguration accessConfiguration,
            IPaymentTariffRepository paymentTariffRepository,
            ITenantQuotaRepository tenantQuotaRepository,
            ISingleRmqBus singleRmqBus,
            IPaymentOrderRepository paymentOrderRepository)
        {
            _paymentProxy = paymentProxy;
            _tenantRepository = tenantRepository;
            _messageSettingsService = messageSettingsService;
            _userRepository = userRepository;
            _customerRepository = customerRepository;
            _accessConfiguration = accessConfiguration;
            _logger = logger.CreateLogger<PaymentService>();
            _paymentTariffRepository = paymentTariffRepository;
            _tenantQuotaRepository = tenantQuotaRepository;
            _singleRmqBus = singleRmqBus;
            _paymentOrderRepository = paymentOrderRepository;
        }

        /// <summary>
        /// Takes the tariff from paymentOrder.Type and the tenant from UserId, but takes quantity
        /// and disk size from the order's Json, which holds the PaymentRequest that CalcPayment
        /// serialized. Effects happen in this order: quota save, history save, then the email
        /// publish, so any exception before the publish means no email is sent.
        /// </summary>
        public void Process(PaymentOrder paymentOrder)
        {
            var tariffId = paymentOrder.Type;

            var userId = paymentOrder.UserId;

            var tariff = _paymentTariffRepository.GetById(tariffId);
            _logger.LogInformation($"Cloud Generate license fo userId {userId}; {tariff.PeriodType};");
            _logger.LogInformation($"Request for userId {userId}; {tariff.PeriodType};");

            // A Json that deserializes to null ends processing before anything is written.
            var data = JsonConvert.DeserializeObject<PaymentRequest>(paymentOrder.Json);
            if (data == null)
            {
                _logger.LogWarning($"request is null or empty:{paymentOrder.Id}");
                return;
            }

            var tenant = _tenantRepository.GetByTenantId(userId);

            var user = _userRepository.Get(tenant);
            var timestamp = DateTime.UtcNow;
            var customer = _customerRepository.Get(user.CustomerId);

            // The calculation runs again against current data, so the credit and the current quota
            // reflect the state now, not the state when the order was made. It also overwrites
            // data.Quantity (0 becomes 1) and data.DiskSpaceGb, and the lines below read those
            // updated values.
            var calcPayment = CalcPayment(data);
            var date = tariff.GetEndDate();
            _logger.LogInformation($"payment calc Id:{calcPayment.Id};AdditionalDays:{calcPayment.AdditionalDays};endDate:{date};Amount:{calcPayment.Amount};{calcPayment.Remaining};{calcPayment.Days};{calcPayment.Description}");
            // Credited days extend the tariff's own end date, e.g. an AdditionalDays of 10 moves
            // it ten days later.
            if (calcPayment.AdditionalDays > 0)
            {
                date = date.AddDays(calcPayment.AdditionalDays);
            }

            // Built before any write because it throws when the customer lookup fails, which
            // aborts processing before the quota is touched.
            var message = GetCloudLicenseMessage(user);
            var currentTariff = calcPayment.CurrentTariff;
            // Stored as the quota's TotalPrice; CalcPayment later adds it to Price when valuing
            // what is left of this quota.
            var totalPrice = tariff.CalcDiskPrice(data.DiskSpaceGb);

            TenantQuota quota = null;
            // No active paid quota was found, so a new one is created. MaxTotalSize is DiskSpaceGb
            // times 1024 (10 GB gives 10240), matching the division by 1024 in CalcPayment.
            if (currentTariff == null)
            {
                quota = new TenantQuota
                {
                    TenantId = userId,
                    TariffId = tariff.Id,
                    Stamp = date,
                    Quantity = tariff.Period,
                    Comment = "Generated",
                    CreateOn = timestamp,
                    Name = customer.Alias,
                    ActiveUsers = data.Quantity,
                    MaxFileSize = 100,
                    MaxTotalSize = data.DiskSpaceGb * 1024,
                    Visible = TenantQuotaState.Invisible,
                    Price = (double)tariff.Price,
                    TotalPrice = totalPrice
                };
            }
            else
            {
                // The existing quota row is reloaded by tenant and updated in place. Its end date
                // is the new date and its start is Days before that, so the stored window covers
                // one tariff period.
                currentTariff.Stamp = date;
                currentTariff.CreateOn = date.AddDays(-calcPayment.Days);
                quota = _tenantQuotaRepository.GetByTenantId(currentTariff.TenantId);

                if (quota == null)
                {
                    // CalcPayment only sets CurrentTariff when this same lookup returned a row, so
                    // null here means the row was gone by the time Process ran.
                    throw new InvalidDataException($"Tariff quota not found tenant={currentTariff.Id}");
                }
                quota.Price = (double)tariff.Price;
                quota.TariffId = tariff.Id;
                quota.TotalPrice = totalPrice;
                quota.MaxTotalSize = data.DiskSpaceGb * 1024;
                quota.ActiveUsers = data.Quantity;
                quota.Stamp = date;
                quota.CreateOn = date.AddDays(-calcPayment.Days);
            }
            _logger.LogInformation($"Tariff changed Id:{currentTariff?.Id};stamp:{currentTariff?.Stamp};ActiveUsers:{quota.ActiveUsers};Price:{quota.Price};MaxTotalSize:{quota.MaxTotalSize};{quota.TenantId}");
            // The same Save call stores both the newly created and the updated quota.
            _tenantQuotaRepository.Save(quota);

            // The history row copies the charged amount and the quota's final start and end dates
            // after the save above.
            var history = new TariffHistory
            {
                Amount = calcPayment.Amount,
                StartDate = quota.CreateOn,
                FinishDate = quota.Stamp,
                IsActive = TariffHistoryState.Activated,
                TenantId = quota.TenantId,
                TariffId = quota.TariffId,
                QuotaId = quota.TenantId
            };

            _paymentTariffRepository.SaveHistory(history);

            _singleRmqBus.Publish(message);
        }

        /// <summary>
        /// Subject and HTML body come from message settings, with built-in fallbacks. The {{logo}}
        /// placeholder becomes the configured site URL plus a fixed logo path. The customer lookup
        /// only checks that the customer exists: it throws when the customer is missing, and its
        /// result is not used in the message.
        /// </summary>
        private SendEmailNotificationMessage GetCloudLicenseMessage(User user)
        {
            var message = _messageSettingsService.GetDefault(
                    "Notification.Subject.ActivationLicense",
                    "TORTELIO cloud License");
            var htmlViewBoby = _messageSettingsService.GetDefault(
                "Notification.Html.ActivationLicense",
                MessageKeys.ActivationOrderBodyDefault);
            var tenant = _customerRepository.Get(user.CustomerId);
            if (tenant == null)
            {
                throw new InvalidDataException($"Not found tenant {user.CustomerId}");
            }

            htmlViewBoby = htmlViewBoby.Replace("{{logo}}", _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) + "/source/shared/logo-r7space.png");
            return new SendEmailNotificationMessage
            {
                Subject = message,
                HtmlBody = htmlViewBoby,
                ToEmail = user.Email,
                ToName = user.Contact.FirstName,
            };
        }

        /// <summary>
        /// Changes the request as well as returning an order: it assigns a new IdempontenceCode,
        /// sets Quantity to 1 when it is zero and replaces DiskSpaceGb with the tariff's value, so
        /// the Json on the result contains these changes. Nothing is saved here; callers store the
        /// order.
        /// </summary>
        public PaymentOrder CalcPayment(PaymentRequest request)
        {
            request.IdempontenceCode = Guid.NewGuid().ToString();
            var tariff = _paymentTariffRepository.GetById(request.TariffId);
            if (tariff == null)
            {
                throw new InvalidDataException($"Tariff not found {request.TariffId}; for tenant: {request.UserId}");
            }

            if (request.UserId == null)
            {
                throw new InvalidDataException("UserId can not be null");
            }

            var userId = (int)request.UserId;
            // A return of zero from the tenant lookup counts as an unknown user.
            if (_tenantRepository.GetByTenantId(userId) == 0)
            {
                throw new InvalidDataException($"User not found {userId}; for tenant: {request.UserId}");
            }

            if (request.Quantity == 0)
            {
                request.Quantity = 1;
            }
            // Any disk size sent by the client is replaced. A tariff DiskSpace of 10240 gives 10
            // GB, and Business tariffs multiply this by the user count, so 3 users get 30.
            request.DiskSpaceGb = tariff.DiskSpace / 1024;
            if (tariff.Type == PaymentTariffType.Business)
            {
                request.DiskSpaceGb = request.DiskSpaceGb * request.Quantity;
            }
            // Unit price times quantity, except that Free forces 0 and Charged bills one unit
            // whatever the quantity. With price 500 and Quantity 3, Business gives 1500, Charged
            // 500 and Free 0.
            var price = tariff.CalcTotalPrice(request.DiskSpaceGb);
            var totalPrice = price * request.Quantity;
            if (tariff.Type == PaymentTariffType.Free)
            {
                totalPrice = 0;
            } else if (tariff.Type == PaymentTariffType.Charged)
            {
                totalPrice = price;
            }

            // Finds the current paid quota. Expired entries (Stamp in the past), excluded tariff
            // ids, zero-price entries that have a quota row, and Free tariffs are skipped. If
            // several entries remain, the last one enumerated wins.
            var userTariffs = _tenantQuotaRepository.GetTariffByTenantId(userId);
            TenantQuota currentTariff = null;
            TenantQuota currentTenantQuota = null;
            var createNewQuota = true;

            if (userTariffs != null)
            {
                foreach (var tenantQuota in userTariffs)
                {
                    if (tenantQuota.Stamp < DateTime.UtcNow ||
                        _excludeTenants.Any(x => x == tenantQuota.TariffId))
                    {
                        continue;
                    }

                    var quota = _tenantQuotaRepository.GetByTenantId(tenantQuota.TenantId);
                    // A zero-price entry is skipped only when a quota row exists; without a row it
                    // falls through to the warning below.
                    if (quota != null && tenantQuota.Price == 0)
                    {
                        continue;
                    }

                    var calcTariff = _paymentTariffRepository.GetById(tenantQuota.TariffId);
                    if (calcTariff != null && calcTariff.Type == PaymentTariffType.Free)
                    {
                        _logger.LogInformation($"Free tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
                        continue;
                    }

                    if (quota != null)
                    {
                        _logger.LogInformation($"Found tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
                        currentTenantQuota = quota;
                        currentTariff = tenantQuota;
                        createNewQuota = false;
                    }
                    else
                    {
                        _logger.LogWarning($"Quota not found tariff:{tenantQuota.Id};{tenantQuota.TenantId};{tenantQuota.Stamp}");
                    }
                }
            }

            var description = $"{tariff.Name} Цена:{totalPrice}";
            // An upgrade may not lower the user count or the per-user disk. For example,
            // MaxTotalSize 30720 over 3 users is 10 GB each, so a request whose DiskSpaceGb is 5
            // fails with Conflict.
            if (currentTenantQuota != null)
            {
                if (currentTenantQuota.ActiveUsers > request.Quantity)
                {
                    var error = $"Can not decrease active users count {currentTenantQuota.ActiveUsers} > {request.Quantity}";
                    throw new ApiException(ApiStatusCode.Conflict, error);
                }

                var diskSpace = (currentTenantQuota.MaxTotalSize / currentTenantQuota.ActiveUsers) / 1024;
                if (diskSpace > request.DiskSpaceGb)
                {
                    var error = $"Can not decrease disk space {diskSpace} > {request.DiskSpaceGb} Gb";
                    throw new ApiException(ApiStatusCode.Conflict, error);
                }
            }

            var result = new PaymentOrder
            {
                Amount = totalPrice,
                Description = description,
            };

            // ExternalId and ConfirmationToken start empty; in the async CreatePayment path the
            // proxy returns the order that gets saved afterwards.
            result.OrderId = Guid.NewGuid().ToString();
            result.UserId = userId;
            result.Type = request.TariffId;
            result.Timestamp = DateTime.UtcNow;
            result.ExternalId = string.Empty;
            result.ConfirmationToken = string.Empty;
            // Serialized after all the changes above, and this is what Process later deserializes.
            result.Json = JsonConvert.SerializeObject(request);
            result.Days = tariff.GetDays();
            result.CreateNewQuota = createNewQuota;
            result.CurrentTariff = currentTariff;

            // Credits the value left on the current quota. daysLeft counts whole days until Stamp,
            // plus one when more than an hour of a partial day remains. daysInMonth is really the
            // full quota length in days, and diffMonth is that length in calendar months. For a
            // quota from Jan 1 to Apr 1 (90 days, 3 months) with Stamp exactly 30 days away, Price
            // 100, TotalPrice 50 and 2 users: 30/90 × 150 × 2 × 3 = 300.
            if (currentTenantQuota != null)
            {
                var diffDays = currentTariff.Stamp - DateTime.UtcNow;
                var daysLeft = diffDays.Days;
                if ((diffDays.Hours > 1))
                {
                    daysLeft++;
                }
                var allDuration = currentTariff.Stamp - currentTariff.CreateOn;
                var daysInMonth = allDuration.TotalDays;
                var diffMonth = MonthDifference(currentTariff.Stamp, currentTariff.CreateOn);
                var daysInMonths = daysLeft / daysInMonth;
                result.Remaining = (daysInMonths) * (currentTenantQuota.Price +
                                                     currentTenantQuota.TotalPrice) *
                                   currentTenantQuota.ActiveUsers * diffMonth;
                result.Remaining = Math.Round(result.Remaining, 2);
                if (result.Remaining > 0)
                {
                    result.Description += $". Остаток {result.Remaining}";

                    // The credit becomes extra days in proportion to the new price: a Remaining of
                    // 300 against a totalPrice of 1500 with Days 30 gives 6 additional days. A
                    // zero new price gives no extra days.
                    var multi = totalPrice > 0 ? result.Remaining / totalPrice : 0;
                    result.AdditionalDays = result.Days * multi;
                }
            }

            return result;
        }

        /// <summary>
        /// Manual path with no external payment. The token must be non-empty and equal the
        /// configured one, otherwise the call throws. The order is then calculated, saved and
        /// applied at once, in that order.
        /// </summary>
        public PaymentOrder HandPayment(PaymentRequest payment)
        {
            if (_accessConfiguration.Token != payment.Token || string.IsNullOrEmpty(payment.Token))
            {
                throw new AccessViolationException("Access rights");
            }

            var result = CalcPayment(payment);
            SavePayment(result);
            Process(result);
            return result;
        }

        /// <summary>
        /// Counts calendar months and ignores the day of the month: Apr 1 against Jan 31 gives 3.
        /// </summary>
        public static int MonthDifference(DateTime first, DateTime second)
        {
            return (first.Month - second.Month) + 12 * (first.Year - second.Year);
        }

        /// <summary>
        /// Cashless path: email and phone are required. The calculated order is published to the
        /// bus together with the original request and is not saved here.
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

            var calcPayment = CalcPayment(request);
            _singleRmqBus.Publish(new CashlessRequestMessage()
            {
                PaymentOrder = calcPayment,
                Request = request,
            });
            return calcPayment;
        }

        /// <summary>
        /// The calculated order is saved before the user lookup and the proxy call, so it stays
        /// stored if either fails. The order the proxy returns is saved again and returned.
        /// </summary>
        public async System.Threading.Tasks.Task<PaymentOrder> CreatePayment(PaymentRequest request)
        {
            var calcPayment = CalcPayment(request);
            SavePayment(calcPayment);
            // Same mapping as in Process: the tenant lookup result is what the user repository is
            // queried with.
            var userId = _tenantRepository.GetByTenantId(request.UserId ?? -1);
            var user = _userRepository.Get(userId);
            if (user == null)
            {
                throw new InvalidDataException($"User not found {request.UserId}");
            }

            var paymentOrderAsync = await _paymentProxy.PaymentOrderAsync(request, calcPayment, user);
            SavePayment(paymentOrderAsync);
            return paymentOrderAsync;
        }

        private PaymentOrder SavePayment(PaymentOrder payment)
        {
            _logger.LogInformation($"Save payment: {payment.Id};OrderId:{payment.OrderId};{payment.Status}");
            var savePayment = _paymentOrderRepository.Save(payment);

            return savePayment;
        }

        /// <summary>
        /// Card maps to Redirect, Sbp to Qr and Bank to External; any other type keeps the Redirect
        /// default.
        /// </summary>
        private static ConfirmationType GetConfirmationType(PaymentRequest request)
        {
            var confirmation = ConfirmationType.Redirect;
            switch (request.Type)
            {
                case PaymentRequestType.Card:
                    confirmation = ConfirmationType.Redirect;
                    break;
                case PaymentRequestType.Sbp:
                    confirmation = ConfirmationType.Qr;
                    break;
                case PaymentRequestType.Bank:
                    confirmation = ConfirmationType.External;
                    break;
            }

            return confirmation;
        }

        public List<PaymentOrder> GetPaymentHistory(int userId, PaymentStatus? status = null)
        {
            var mdoels = _paymentOrderRepository.GetByUserId(userId, status);

            return mdoels;
        }

        /// <summary>
        /// The three lookups by id, external id and order id each throw EntryPointNotFoundException
        /// when nothing matches. Otherwise they queue a refresh message and return the stored order
        /// unchanged, so its status can predate that refresh.
        /// </summary>
        public PaymentOrder GetPaymentById(long id)
        {
            var model = _paymentOrderRepository.GetId(id);

            if (model == null)
            {
                throw new EntryPointNotFoundException($"External id not found {id}");
            }

            return RefreshPayment(model);
        }

        public bool SetPaymentDetails(PaymentDetails payment)
        {
            // The Values list is stored as Json before saving; GetPaymentDetails turns it back
            // into a list.
            payment.Json = JsonConvert.SerializeObject(payment.Values);
            _paymentOrderRepository.Save(payment);
            return true;
        }

        public PaymentDetails GetPaymentDetails(int userId)
        {
            var model = _paymentOrderRepository.GetPaymentDetailsId(userId);
            model.Values = JsonConvert.DeserializeObject<List<PaymentDetailsParameter>>(model.Json);

            return model;
        }

        public List<PaymentOrder> GetPaymentsByStatus(PaymentStatus status)
        {
            var list = _paymentOrderRepository.GetByStatus(status);
            return list;
        }

        /// <summary>
        /// Only Pending orders are refreshed, each by publishing one RefreshPaymentMessage; the
        /// status check happens in whatever consumes that message.
        /// </summary>
        public void RefreshPaymentsByStatus()
        {
            var payments = _paymentOrderRepository.GetByStatus(PaymentStatus.Pending);
            foreach (var payment in payments)
            {
                Refresh(payment);
            }
        }

        public PaymentStatus GetPaymentStatus(string externalId)
        {
            return _paymentProxy.GetPaymentStatus(externalId);
        }

        public PaymentStatus CancelPayment(string externalId)
        {
            return _paymentProxy.CancelPayment(externalId);
        }

        private void Refresh(PaymentOrder payment)
        {
            _singleRmqBus.Publish(new RefreshPaymentMessage
            {
                PaymentOrder = payment
            });
        }

        public PaymentOrder GetPaymentById(string id)
        {
            var model = _paymentOrderRepository.GetByExternalId(id);

            if (model == null)
            {
                throw new EntryPointNotFoundException("Extenal id not found " + id);
            }

            return RefreshPayment(model);
        }

        public PaymentOrder GetPaymentByOrderId(string id)
        {
            var model = _paymentOrderRepository.GetByOrderId(id);

            if (model == null)
            {
                throw new EntryPointNotFoundException("External id not found " + id);
            }

            return RefreshPayment(model);
        }

        /// <summary>
        /// Returns the same instance it was given; the refresh happens later through the bus, not
        /// on this object.
        /// </summary>
        public PaymentOrder RefreshPayment(PaymentOrder payment)
        {
            Refresh(payment);
            return payment;
        }

        /// <summary>
        /// Maps each listed checkout status to its own status, with WaitingForCapture becoming
        /// WaitingCapture; any other value falls back to Pending.
        /// </summary>
        private static PaymentStatus MapStatus(CheckoutPaymentStatus paymentStatus)
        {
            var paymentStatus1 = PaymentStatus.Pending;
            switch (paymentStatus)
            {
                case CheckoutPaymentStatus.Canceled:
                    paymentStatus1 = PaymentStatus.Canceled;
                    break;

                case CheckoutPaymentStatus.Pending:
                    paymentStatus1 = PaymentStatus.Pending;
                    break;

                case CheckoutPaymentStatus.Succeeded:
                    paymentStatus1 = PaymentStatus.Succeeded;
                    break;

                case CheckoutPaymentStatus.WaitingForCapture:
                    paymentStatus1 = PaymentStatus.WaitingCapture;
                    break;
            }

            return paymentStatus1;
        }
    }
}
