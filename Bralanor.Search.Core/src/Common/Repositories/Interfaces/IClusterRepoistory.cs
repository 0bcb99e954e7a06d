/*
 * Cluster store: Create takes an array of message terms, Update takes a cluster with its message
 * terms, and clusters are saved, listed, fetched or deleted by id.
 */
namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Entities;
    using System.Collections.Generic;

    public interface IClusterRepoistory
    {
        Common.Entities.Cluster Create(MessageTerms[] posts);

        void Save(IEnumerable<Common.Entities.Cluster> items);

        List<Common.Entities.Cluster> GetAll();

        Common.Entities.Cluster Get(long id);

        void Update(Common.Entities.Cluster cluster, IEnumerable<MessageTerms> messageTermses);

        void Delete(long id);
    }
}
