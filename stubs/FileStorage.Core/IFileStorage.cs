// Stand-in for FileStorage.Core: a named store of files keyed by id.
using System.IO;

namespace FileStorage.Core
{
    public interface IFileStorage<TKey>
    {
        void Save(Stream stream, TKey id);

        void Save(byte[] bytes, TKey id);

        /// <summary>Null when there is no file under the id.</summary>
        Stream GetStream(TKey id);

        bool Exists(TKey id);

        /// <summary>False when there was no file under the id.</summary>
        bool Delete(TKey id);

        long GetSize(TKey id);
    }
}
