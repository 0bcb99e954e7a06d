/*
 * Reads a named file, handing its rows to a callback as lists of FileRowInfoContainer, and maps
 * string lists to typed values.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.FileDataBases.Entities;

namespace Bralanor.Search.Core.FileDataBases.Interfaces
{
    public interface IFileRowReader
    {
        void Read(string fileName, Action<List<FileRowInfoContainer>> actions);

        List<TValue> Map<TValue>(List<string> items);
    }
}
