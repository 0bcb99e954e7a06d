/*
 * Reads and saves chat contact locations as lists, by contact id or by ids.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Chats
{
    public interface IChatLocationRepository
    {
        List<ChatContactLocation> Get(long contactId);

        List<ChatContactLocation> Save(List<ChatContactLocation> items);
        List<ChatContactLocation> GetLocationIds(List<long> ids);
    }    
}
