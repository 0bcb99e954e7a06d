namespace TORTELIO.Storage.Server.Dal.Import
{
    public interface ICommunityServerRepository
    {
    }
}
