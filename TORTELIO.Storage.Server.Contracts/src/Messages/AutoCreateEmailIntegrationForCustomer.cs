/*
 * Message that carries only the id of the customer it concerns.
 */
namespace TORTELIO.Storage.Server.Contracts.Messages
{
    public sealed class AutoCreateEmailIntegrationForCustomer
    {
        public int CustomerId { get; set; }
    }
}
