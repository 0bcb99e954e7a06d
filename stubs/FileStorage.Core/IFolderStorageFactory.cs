// Stand-in for FileStorage.Core: opens the named folder-structured stores.
using System.Collections.Generic;

namespace FileStorage.Core
{
    public interface IFolderStorageFactory
    {
        IFolderStorage Create(string name);

        IFolderStorage Get(string name);

        List<IFolderStorage> GetAll();

        List<string> GetNames();
    }
}
