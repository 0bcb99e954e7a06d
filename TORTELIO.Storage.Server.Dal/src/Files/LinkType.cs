/*
 * Kinds of linked resource; plain values, with no Flags attribute applied.
 */
namespace TORTELIO.Storage.Server.Dal.Files
{
    public enum LinkType
    {
        Unknown = 1,
        Document = 2,
        OfflineDocument = 3,
        File = 4,
        Directory = 8
    }
}
