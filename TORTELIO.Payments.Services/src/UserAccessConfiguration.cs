/*
 * Reads UserAccess:Token from the optional appsettings.json in the application base directory
 * once, at construction; Token stays null if the file or key is absent and can be set later.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Payments.Services
{
	public sealed class UserAccessConfiguration : IUserAccessConfiguration
	{
		public UserAccessConfiguration()
		{
			var builder = new ConfigurationBuilder().SetBasePath(System.AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

			Token = builder.Build().GetSection("UserAccess")?.GetSection("Token")?.Value;
		}

		public string Token { get; set; }
	}
}
