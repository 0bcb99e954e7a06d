using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// Full-text index of the e-mail messages.
    /// </summary>
    public interface ISearchEmailService
    {
        void Indexing(List<EmailMessage> messages);

        void DropAndCreate();
    }
}
