/*
 * Sort order choice; Asc is 0, so it is the default value.
 */
namespace TORTELIO.Storage.Server.Dal.Entities
{
    public enum SortDirection
    {
        Asc = 0,
        Desc = 1
    }
}
