// Stand-in for FileStorage.Core: opens the named stores of files keyed by id.
using System.Collections.Generic;

namespace FileStorage.Core
{
    public interface IFileStorageFactory<TKey>
    {
        IFileStorage<TKey> Create(string name);

        IFileStorage<TKey> Get(string name);

        List<IFileStorage<TKey>> GetAll();

        List<string> GetNames();
    }
}
