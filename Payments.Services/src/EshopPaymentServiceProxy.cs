/*
 * Implements IPaymentServiceProxy against an external shop order API over HTTP. The constructor
 * reads the token, the base URL and the test flag from message settings, falling back to built-in
 * defaults. PaymentOrderAsync posts a one-line cart built from the payment, then writes the
 * returned order number and widget token onto that payment. GetPaymentStatus fetches order details
 * by external id and turns the shop's payment state into a PaymentStatus through
 * MapEShopPaymentState. Each call creates its own HttpClient and sends the token as the
 * Authorization header.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace Payments.Services
{
    public sealed class EshopPaymentServiceProxy : IPaymentServiceProxy
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly bool _apiTestMode;
        private readonly string _apiUrl;
        private readonly string _apiToken;

        public EshopPaymentServiceProxy(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
            _apiToken = _messageSettingsService.GetDefault("Eshop.Token", "SomeToken", null);
            // The shop service's base address; request paths are appended to it.
            _apiUrl = _messageSettingsService.GetDefault("Eshop.Url", "https://eshop.vendor.example", null);
            // bool.Parse accepts only "true" or "false" in any letter case, so any other setting
            // value makes construction throw.
            _apiTestMode = bool.Parse(_messageSettingsService.GetDefault("Eshop.TestMode", "false", null));
        }

        public PaymentStatus GetPaymentStatus(string externalId)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", _apiToken);

                // Blocks on .Result until the response, and then its body, have arrived.
                var responce = httpClient.GetAsync($@"{_apiUrl}/api/v1/Order/GetDetails/{externalId}").Result;
                var responceString = responce.Content.ReadAsStringAsync().Result;

                var jsonResponce = JsonConvert.DeserializeObject<GetEShopResponse>(responceString);

                // An empty or "null" body deserializes to null and falls through to Pending.
                if (jsonResponce != null)
                {
                    return MapEShopPaymentState(jsonResponce.Order.Payment.paymentStatus);
                }
            }

            return PaymentStatus.Pending;
        }

        /// <summary>
        /// Only IsPaid becomes Paid and only Canceled becomes Canceled; every other state,
        /// including values outside the enum, becomes Pending. For example, PartlyPaid stays
        /// Pending.
        /// </summary>
        public PaymentStatus MapEShopPaymentState(EShopPaymentState state)
        {
            switch (state)
            {
                case EShopPaymentState.Canceled:
                    return PaymentStatus.Canceled;
                case EShopPaymentState.IsNotPaid:
                    return PaymentStatus.Pending;
                case EShopPaymentState.IsPaid:
                    return PaymentStatus.Paid;
                case EShopPaymentState.PartlyPaid:
                    return PaymentStatus.Pending;
                case EShopPaymentState.Unknown:
                    return PaymentStatus.Pending;
            }
            return PaymentStatus.Pending;
        }

        /// <summary>
        /// Sends nothing to the shop service and returns Canceled for any id.
        /// </summary>
        public PaymentStatus CancelPayment(string externalId)
        {
            return PaymentStatus.Canceled;
        }

        /// <summary>
        /// Needs user and user.Contact to be non-null. On success it returns the same payment
        /// instance it was given, after changing it.
        /// </summary>
        public async Task<PaymentOrder> PaymentOrderAsync(PaymentRequest request, PaymentOrder payment, User user)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", _apiToken);
                var contact = user.Contact;
                // Every order is sent as a Juridical user built from the platform user's email and
                // contact details.
                var eshopUser = new EShopUser
                {
                    email = user.Email,
                    firstName = contact.FirstName,
                    lastName = contact.Surname,
                    middleName = contact.MiddleName,
                    phone = contact.PhoneNumber,
                    userType = EShopUserType.Juridical
                };

                var eshopRequest = new EShopPaymentRequest()
                {
                    cart = new EShopCart
                    {
                        cartLines = new EShopCartItem[1]
                        {
                            new EShopCartItem
                            {
                                // For OrderId "A-17" and Amount 250.5, the cart holds one line
                                // with part number "A-17", price 250.5 and quantity 1, so the cart
                                // total equals the payment amount.
                                partNumber = payment.OrderId,
                                pricePerUnit = (decimal) payment.Amount,
                                quantity = 1
                            }
                        }
                    },
                    isTestOrder = _apiTestMode,
                    userData = new EShopUserData()
                    {
                        user = eshopUser,
                        endUser = eshopUser
                    }
                };

                var json = JsonConvert.SerializeObject(eshopRequest);
                // ByteArrayContent sets no Content-Type header, so the JSON is posted without one.
                var data = Encoding.UTF8.GetBytes(json);

                var responce = await httpClient.PostAsync(
                    $@"{_apiUrl}/api/v1/Order/Create",
                    new ByteArrayContent(data));

                var responceBody = await responce.Content.ReadAsStringAsync();
                var jsonResponce = JsonConvert.DeserializeObject<CreateEShopResponse>(responceBody);

                // An unsuccessful create throws instead of filling the payment fields.
                if (!responce.IsSuccessStatusCode || jsonResponce == null || jsonResponce.isSuccess != true)
                {
                    throw new HttpRequestException("The shop service did not create the order.");
                }

                // The shop's order number becomes the payment's ExternalId, and the widget token
                // is kept as ConfirmationToken for the payment step.
                payment.ExternalId = jsonResponce.orderNumber;
                payment.ConfirmationToken = jsonResponce.widgetToken;
                // The status stays Pending until a later status lookup reports otherwise.
                payment.Status = PaymentStatus.Pending;
                return payment;
            }
        }
    }
}
