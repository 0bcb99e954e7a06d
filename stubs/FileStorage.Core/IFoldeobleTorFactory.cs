// Stand-in for FileStorage.Core: opens the named folder-structured stores.
using System.Collections.Generic;

namespace FileStorage.Core
{
    public interface IFoldeobleTorFactory
    {
        IFoldeobleTor Create(string name);

        IFoldeobleTor Get(string name);

        List<IFoldeobleTor> GetAll();

        List<string> GetNames();
    }
}
