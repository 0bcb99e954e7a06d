/*
 * Fixes UserTab's generic type argument to object and adds no members.
 */
namespace TORTELIO.Storage.Server.Dal.Users
{
    public class UserTab : UserTab<object>
    {}
}
