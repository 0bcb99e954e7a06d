/*
 * Client application contract: get one by int id, list by request, and create, update or delete,
 * each returning a bool.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.ClientApplications
{
    public interface IClientApplicationsRepository
    {
        ClientApplication Get(int id);

        IEnumerable<ClientApplication> List(ClientApplicationListRequest request);

        bool Create(ClientApplication clientApplication);

        bool Update(ClientApplication clientApplication);

        bool Delete(int id);
    }
}
