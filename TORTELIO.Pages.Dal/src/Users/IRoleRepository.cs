/*
 * Lookup of a role entity by its name, with a nullable result.
 */
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Users;

public interface IRoleRepository
{
    Task<RoleEntity?> GetByNameAsync (string name, CancellationToken cancellationToken = default);
}
