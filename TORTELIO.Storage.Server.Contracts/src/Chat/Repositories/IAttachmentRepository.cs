/*
 * Batch storage for Attachment records.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IAttachmentRepository
    {
        List<Attachment> Save (List<Attachment> items);

        /// <summary>
        /// A Get call with a null literal won't compile, since both overloads accept null and
        /// neither is more specific.
        /// </summary>
        List<Attachment> Get (IEnumerable<long> ids);

        List<Attachment> Get (IEnumerable<string> ids);
    }
}
