/*
 * Enumerates four exception scopes. Default has the value 0, so an unset field of this type holds
 * Default.
 */
namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    public enum EventExceptionType
    {
        Default,
        All,
        Following,
        Single
    }
}
