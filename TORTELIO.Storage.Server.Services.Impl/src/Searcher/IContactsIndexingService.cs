using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
    /// <summary>
    /// Keeps the contacts index of the search nodes.
    /// </summary>
    public interface IContactsIndexingService
    {
        void Index(List<Contact> contacts);

        void DropAndCreate();
    }
}
