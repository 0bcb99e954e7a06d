// Plain stand-in for Yandex.Checkout.V3: the shop's credentials, as an HttpClient is set up with them.
using System;
using System.Text;

namespace Yandex.Checkout.V3
{
    public class Client
    {
        /// <summary>No payment provider is reached: the default address is a reserved name that never resolves.</summary>
        public const string DefaultApiUrl = "https://checkout.invalid/v3/";

        public Client(string shopId, string secretKey)
            : this(shopId, secretKey, DefaultApiUrl, null)
        {
        }

        public Client(string shopId, string secretKey, string apiUrl, string userAgent)
        {
            ApiUrl = apiUrl;
            UserAgent = userAgent;
            Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(shopId + ":" + secretKey));
        }

        public string ApiUrl { get; }

        public string Authorization { get; }

        public string UserAgent { get; }
    }
}
