using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Users;

namespace TORTELIO.Pages.Dal.Impl.Users;

/// <summary>Доступ к справочнику ролей <c>roles</c>.</summary>
public sealed class RoleRepository(PagesConnectionFactory connectionFactory)
    : PagesRepositoryBase(connectionFactory), IRoleRepository
{
    /// <inheritdoc />
    public Task<RoleEntity?> GetByNameAsync(string name, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<RoleEntity>(
            "SELECT " + Cols("{0}.id AS \"Id\", {0}.name AS \"Name\"", "r") + " FROM roles r WHERE r.name = @name ORDER BY r.id LIMIT 1",
            new { name }, cancellationToken);
}
