/*
 * Sort direction; Asc is 0, so it is the default.
 */
namespace TORTELIO.Storage.Server.Contracts
{
    public enum SortMode
    {
        Asc = 0,

        Desc = 1
    }
}
