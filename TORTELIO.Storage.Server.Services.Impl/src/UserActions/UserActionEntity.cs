/*
 * Holds a name and id pair, used in the favorite and share action classes. Name defaults to null
 * and Id to 0.
 */
namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class UserActionEntity
    {
        public string Name { get; set; } = null;

        public long Id { get; set; } = 0;
    }
}
