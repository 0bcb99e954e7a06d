/*
 * User metric sort keys; User = 0 is the default value.
 */
namespace TORTELIO.Storage.Server.Dal.Core.Entites
{
    public enum UserMetricsSort
    {
        User,

        Space,

        FilesCount,

        DocumentsCount,
    }
}
