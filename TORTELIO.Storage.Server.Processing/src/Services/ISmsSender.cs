/*
 * Contract for sending a text message to a given phone number.
 */
namespace TORTELIO.Storage.Server.Processing.Services
{
    public interface ISmsSender
    {
        void Send ( string phoneNumber , string textMessage );
    }
}
