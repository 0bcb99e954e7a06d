/*
 * Maps an int tenant number to a long, and checks one user id.
 */
namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    public interface ITenantRepository
    {
        long GetByTenantId(int tenant);
        bool HasSubscription(long userId);
    }
}
