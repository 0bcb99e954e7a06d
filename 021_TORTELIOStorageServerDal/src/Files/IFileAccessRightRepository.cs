using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IFileAccessRightRepository
    {
    }
}
