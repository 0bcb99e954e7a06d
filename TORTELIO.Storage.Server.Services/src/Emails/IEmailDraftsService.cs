/*
 * Declares saving an EmailMessage as a draft, with an endEdit flag, and sending one; both calls
 * act for a given User and return an EmailMessage.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailDraftsService
    {
        EmailMessage SaveDraft(EmailMessage message, User user, bool endEdit);

        EmailMessage Send(EmailMessage message, User user);
    }
}
