/*
 * Loads payment settings from the YooKassa section of the optional appsettings.json in the
 * application base directory, once at construction. These are a redirect URL with a built-in
 * fallback, a shop id and a secret code.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Payments.Services
{
	public sealed class YooKassaConfiguration
	{
		public YooKassaConfiguration()
		{
			var builder = new ConfigurationBuilder().SetBasePath(System.AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

			var properties = builder.Build().GetSection("YooKassa");

			RedirectUrl = properties.GetSection("RedirectUrl")?.Value ?? "https://payment.vendor.example/Payment?OrderId={0}";

			var shopIdValue = properties.GetSection("ShopId");

			// ShopId stays 0 when the key is missing, and a non-numeric value makes int.Parse
			// throw from the constructor.
			if (shopIdValue != null && shopIdValue.Value != null)
			{
				ShopId = int.Parse(shopIdValue.Value);
			}

			// SecretCode stays null when the key is absent; it has no fallback.
			SecretCode = properties.GetSection("SecretCode")?.Value;
		}
		public int ShopId { get; set; }

		public string SecretCode { get; set; }

		public string RedirectUrl { get; set; }
	}
}
