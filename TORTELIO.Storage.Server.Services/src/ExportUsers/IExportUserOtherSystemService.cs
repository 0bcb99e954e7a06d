/*
 * Declares sending batches of Customer and User records to another system.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public interface IExportUserOtherSystemService
    {
        void SendCustomers(IEnumerable<Customer> customers);

        void SendUsers(IEnumerable<User> users);
    }
}
