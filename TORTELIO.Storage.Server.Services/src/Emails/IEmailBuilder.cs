/*
 * Turns a GetMessageEntity request into either a SendEmailMessage or an EmailMessage; the two
 * members differ only in the type they produce.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Messages;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailBuilder
    {
        SendEmailMessage GetMessage(GetMessageEntity request);

        EmailMessage GetEmailMessage(GetMessageEntity request);
    }
}
