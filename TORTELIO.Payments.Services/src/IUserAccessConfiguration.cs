/*
 * Holds a token; HandPayment requires callers to present this exact value.
 */
namespace TORTELIO.Payments.Services
{
	public interface IUserAccessConfiguration
	{
		string Token { get; set; }
	}
}
