/*
 * Creates session contexts, the starting point for reaching a connection.
 */
namespace TORTELIO.Storage.Server.Dal
{
    public interface ISessionProvider
    {
        ISessionContext Get();
    }
}
