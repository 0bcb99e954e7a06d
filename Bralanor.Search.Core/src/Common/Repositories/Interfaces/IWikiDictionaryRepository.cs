/*
 * Reads all wiki item infos and adds a list of them under a name.
 */
namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Entities;
    using System.Collections.Generic;

    public interface IWikiDictionaryRepository
    {
        List<WikiItemInfo> Get();

        void Add(List<WikiItemInfo> items, string name);
    }
}
