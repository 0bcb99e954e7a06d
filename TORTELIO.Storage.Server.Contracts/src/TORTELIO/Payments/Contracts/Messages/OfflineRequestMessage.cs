/*
 * Message wrapper around a single SupportRequest with contact details.
 */
namespace TORTELIO.Payments.Contracts.Messages
{
    public sealed class OfflineRequestMessage
    {
        public SupportRequest Request { get; set; }
    }
}
