/*
 * BaseException subtype whose only constructor takes a message.
 */
namespace TORTELIO.Storage.Server.Contracts.Exceptions
{
    public class ExternalServiceException : BaseException
    {
        public ExternalServiceException(string message) : base(message)
        {
        }
    }
}
