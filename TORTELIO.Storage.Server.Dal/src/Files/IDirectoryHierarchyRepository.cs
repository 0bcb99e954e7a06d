/*
 * Contract for directory ancestry. It records an id with its parent ids, removes it, reads the
 * children or parents of one or many ids, and moves ids under a parent.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IDirectoryHierarchyRepository
    {
        void Add(long id, List<long> parentIds);

        void Remove(long id);

        List<long> GetChildren(long id);

        List<long> GetChildren(List<long> ids);

        List<long> GetParents(long id);

        List<long> GetParents(List<long> ids);

        void UpdateParents(List<long> ids, long parentId);
    }
}
