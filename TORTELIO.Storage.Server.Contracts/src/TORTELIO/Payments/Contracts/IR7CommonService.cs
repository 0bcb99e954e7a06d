/*
 * License service with create and download calls, plus a read-only settings contract giving an API
 * URL and an R7UserAuth user.
 */
namespace TORTELIO.Payments.Contracts
{
    public interface IR7CommonService
    {
        string CreateLicense (int userId, int quantity, string sku);

        CreateLicenseResult DownloadLicense (string id);
    }

    public interface IR7CommonServiceSettings
    {
        string ApiUrl { get; }

        R7UserAuth User { get; }
    }
}
