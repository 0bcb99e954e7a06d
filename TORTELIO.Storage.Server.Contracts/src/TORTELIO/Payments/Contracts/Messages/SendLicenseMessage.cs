/*
 * Message carrying a license code string and the id of its user.
 */
namespace TORTELIO.Payments.Contracts.Messages
{
    public class SendLicenseMessage
    {
        public string Code { get; set; }

        public int UserId { get; set; }
    }
}
