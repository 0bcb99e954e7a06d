// Plain stand-in for Yandex.Checkout.V3: billing is not rebuilt. A created payment is kept in
// process, pending, with a confirmation address; nothing here ever marks it paid (see
// InProcessPayments.SetSucceeded, for tests only).
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;

namespace Yandex.Checkout.V3
{
    /// <summary>
    /// Payments live in static dictionaries shared by every instance and no request is ever sent,
    /// unlike the library client, which calls the payment API; the HttpClient only gives the base
    /// of the confirmation address.
    /// </summary>
    public class AsyncClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly bool _disposeHttpClient;

        public AsyncClient(HttpClient httpClient)
            : this(httpClient, true, null)
        {
        }

        /// <summary>
        /// The Client argument is ignored here, so its credentials and API address never take
        /// effect.
        /// </summary>
        public AsyncClient(HttpClient httpClient, bool disposeHttpClient, Client client)
        {
            _httpClient = httpClient;
            _disposeHttpClient = disposeHttpClient;
        }

        /// <summary>The same idempotence key gives back the payment it created first.</summary>
        public Task<Payment> CreatePaymentAsync(NewPayment payment, string idempotenceKey)
        {
            if (payment?.Amount == null || payment.Amount.Value <= 0)
            {
                return Task.FromException<Payment>(new ArgumentException("The payment amount must be above zero"));
            }

            var id = InProcessPayments.Keys.GetOrAdd(idempotenceKey ?? Guid.NewGuid().ToString(), _ => Guid.NewGuid().ToString());
            var created = InProcessPayments.Items.GetOrAdd(id, _ => new Payment
            {
                Id = id,
                Status = PaymentStatus.Pending,
                Amount = payment.Amount,
                Capture = payment.Capture,
                Description = payment.Description,
                Receipt = payment.Receipt,
                Confirmation = new Confirmation
                {
                    Type = payment.Confirmation?.Type ?? ConfirmationType.Redirect,
                    ReturnUrl = payment.Confirmation?.ReturnUrl,
                    ConfirmationUrl = new Uri(_httpClient?.BaseAddress ?? new Uri(Client.DefaultApiUrl), "payments/" + id + "/confirmation").ToString(),
                    ConfirmationToken = payment.Confirmation?.Type == ConfirmationType.Embedded ? "ct-" + id : null
                }
            });
            return Task.FromResult(created);
        }

        public Task<Payment> GetPaymentAsync(string id)
        {
            return InProcessPayments.Items.TryGetValue(id ?? string.Empty, out var payment)
                ? Task.FromResult(payment)
                : Task.FromException<Payment>(new InvalidOperationException("Payment not found: " + id));
        }

        /// <summary>A pending payment becomes Canceled; a succeeded one can't be canceled.</summary>
        public Task<Payment> CancelPaymentAsync(string id, string idempotenceKey = null)
        {
            if (!InProcessPayments.Items.TryGetValue(id ?? string.Empty, out var payment))
            {
                return Task.FromException<Payment>(new InvalidOperationException("Payment not found: " + id));
            }

            lock (payment)
            {
                if (payment.Status == PaymentStatus.Succeeded)
                {
                    return Task.FromException<Payment>(new InvalidOperationException("A succeeded payment can't be canceled: " + id));
                }

                payment.Status = PaymentStatus.Canceled;
            }

            return Task.FromResult(payment);
        }

        public void Dispose()
        {
            if (_disposeHttpClient)
            {
                _httpClient?.Dispose();
            }
        }
    }

    /// <summary>
    /// The payments of this process. SetSucceeded stands for the customer paying; only a test calls
    /// it, nothing in the program or its settings does.
    /// </summary>
    public static class InProcessPayments
    {
        internal static readonly ConcurrentDictionary<string, string> Keys = new ConcurrentDictionary<string, string>();

        internal static readonly ConcurrentDictionary<string, Payment> Items = new ConcurrentDictionary<string, Payment>();

        public static void SetSucceeded(string id)
        {
            var payment = Items[id];
            lock (payment)
            {
                if (payment.Status != PaymentStatus.Pending)
                {
                    throw new InvalidOperationException("Only a pending payment can be paid: " + id);
                }

                payment.Status = PaymentStatus.Succeeded;
            }
        }
    }
}
