/*
 * Adapts the YooKassa checkout API to the storage server's payment proxy contract. Each operation
 * builds a fresh authenticated AsyncClient from the configured shop id and secret, uses it for one
 * call, then disposes it. PaymentOrderAsync turns a request, an order and a user into a RUB
 * payment with a one-item receipt. It then writes the gateway's id, confirmation URL or token, and
 * status back onto the order. Status lookup and cancellation block on the asynchronous calls, and
 * every gateway status passes through MapStatus, while processing by order id is not supported.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using Yandex.Checkout.V3;
using PaymentStatus = Storage.Server.Contracts.Payments.Entities.PaymentStatus;
using YooKassaPaymentStatus = Yandex.Checkout.V3.PaymentStatus;

namespace Payments.Services;

public sealed class YooKassaPaymentServiceProxy : IPaymentServiceProxy
{
    private readonly YooKassaConfiguration _configuration;
    private readonly ILogger _logger;

    public YooKassaPaymentServiceProxy(ILoggerFactory loggerFactory, YooKassaConfiguration configuration)
    {
        _configuration = configuration;
        _logger = loggerFactory.CreateLogger<YooKassaPaymentServiceProxy>();
    }


    /// <summary>
    /// Builds a new HttpClient on each call, taking the base address, Authorization header and
    /// optional user agent from the library's Client so requests carry the shop credentials.
    /// </summary>
    private AsyncClient CreateAsyncClient()
    {
        var shopId = _configuration.ShopId;
        var secretCode = _configuration.SecretCode;

        var client = new Client(shopId.ToString(), secretCode, "https://api.yookassa.ru/v3/", "Yandex.Checkout.V3 .NET Client");
        var httpClient = new HttpClient();
        httpClient.BaseAddress = new Uri(client.ApiUrl);
        httpClient.DefaultRequestHeaders.Add("Authorization", client.Authorization);
        if (!string.IsNullOrEmpty(client.UserAgent))
        {
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(client.UserAgent);
        }
        return new AsyncClient(httpClient, true, client);
    }

    /// <summary>
    /// Card and any type not listed fall back to Embedded; Wallet maps to External and Cash to
    /// Redirect.
    /// </summary>
    private static ConfirmationType GetConfirmationType(PaymentRequest request)
    {
        var confirmationType = ConfirmationType.Embedded;

        switch (request.Type)
        {
            case PaymentRequestType.Card:
                confirmationType = ConfirmationType.Embedded;
                break;
            case PaymentRequestType.Wallet:
                confirmationType = ConfirmationType.External;
                break;

            case PaymentRequestType.Cash:
                confirmationType = ConfirmationType.Redirect;
                break;
        }

        return confirmationType;
    }

    public PaymentOrder ProcessPayment(string orderId)
    {
        throw new NotSupportedException();
    }


    public PaymentStatus GetPaymentStatus(string orderId)
    {
        using var client = CreateAsyncClient();


        // Reading Result waits synchronously; a failed request surfaces wrapped in an
        // AggregateException.
        var response = client.GetPaymentAsync(orderId).Result;

        return MapStatus(response.Status);
    }

    public PaymentStatus CancelPayment(string externalId)
    {
        using var client = CreateAsyncClient();

        var response = client.CancelPaymentAsync(externalId).Result;

        return MapStatus(response.Status);
    }


    public async Task<PaymentOrder> PaymentOrderAsync(PaymentRequest request, PaymentOrder payment, Storage.Server.Contracts.Models.User user)
    {
        using var client = CreateAsyncClient();


        var confirmationType = GetConfirmationType(request);

        var amount = new Amount
        {
            Value = (decimal)payment.Amount,
            Currency = "RUB"
        };
        // The receipt needs customer contacts, so a missing phone number is replaced by a fixed
        // placeholder; its single item repeats the full payment amount with quantity one.
        var receipt = new NewReceipt
        {
            Customer = new Customer
            {
                Email = user.Email,
                Phone = user.Contact.PhoneNumber ?? "79000000000"
            }
        };
        ((ReceiptBase)receipt).Items = new List<ReceiptItem>
        {
            new ReceiptItem
            {
                Amount = amount,
                Description = payment.Description,
                Quantity = decimal.One,
                 PaymentMode = PaymentMode.FullPayment,
                 PaymentSubject = PaymentSubject.Service,
                VatCode = VatCode.NoVat
            }
        };
        // The return URL fills placeholder {0} of the configured pattern with the order id, so
        // "/paid/{0}" with order 42 becomes "/paid/42"; Capture is set to true, so this code makes
        // no separate capture call.
        var newPayment = new NewPayment
        {
            Amount = amount,
            Capture = true,
            Description = payment.Description,
            Confirmation = new Confirmation
            {
                Type = confirmationType,
                ReturnUrl = string.Format(_configuration.RedirectUrl, payment.OrderId)
            },

            Receipt = receipt
        };

        _logger.LogInformation("Payment: " + Newtonsoft.Json.JsonConvert.SerializeObject(newPayment));
        // The request's idempotence code is passed through, so a retried call with the same code
        // does not create a second payment.
        var yKpayment = await client.CreatePaymentAsync(newPayment, request.IdempontenceCode);

        // Results are written onto the caller's order object, which is also returned; a missing
        // confirmation URL or token becomes an empty string.
        payment.ExternalId = yKpayment.Id;
        payment.Url = ((NewPayment)yKpayment).Confirmation.ConfirmationUrl ?? string.Empty;
        payment.ConfirmationToken = ((NewPayment)yKpayment).Confirmation.ConfirmationToken ?? string.Empty;
        payment.Status = MapStatus(yKpayment.Status);
        return payment;
    }

    /// <summary>
    /// Pending and any status not listed map to Created.
    /// </summary>
    private static PaymentStatus MapStatus(YooKassaPaymentStatus paymentStatus)
    {
        PaymentStatus status = PaymentStatus.Created;
        var mappedStatus = paymentStatus switch
        {
            YooKassaPaymentStatus.Succeeded => PaymentStatus.Success,
            YooKassaPaymentStatus.Canceled => PaymentStatus.Rejected,
            YooKassaPaymentStatus.WaitingForCapture => PaymentStatus.WaitingForCapture,
            YooKassaPaymentStatus.Pending => PaymentStatus.Created,
            _ => status
        };



        return mappedStatus;
    }
}
