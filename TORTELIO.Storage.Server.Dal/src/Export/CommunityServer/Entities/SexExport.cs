/*
 * Female is 0 and Male is 1, matching the export query's 0 or 1 sex value.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public enum SexExport
    {
        Female,
        Male
    }
}
