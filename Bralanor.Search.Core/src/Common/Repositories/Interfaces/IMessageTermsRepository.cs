/*
 * Store for MessageTerms: Create takes raw text, and items are saved and fetched by id or by
 * cluster id. Message bodies are listed in full, for a set of cluster ids, or through Search on a
 * like string.
 */
namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Entities;
    using Bralanor.Search.Core.Common.Repositories.Interfaces.Entities;
    using System.Collections.Generic;

    public interface IMessageTermsRepository
    {
        MessageTerms Create(string text);

        MessageTerms Get(long id);

        void Save(IEnumerable<MessageTerms> items);

        IEnumerable<MessageTerms> GetAll();

        List<MessageTerms> GetByClusterId(long clusterId);

        IEnumerable<ClusterMessageBody> GetTextAll();

        IEnumerable<ClusterMessageBody> GetClusterMessages(IEnumerable<long> clusterIds);

        IEnumerable<ClusterMessageBody> Search(string like);
    }
}
