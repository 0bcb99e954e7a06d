namespace TORTELIO.Storage.Server.Services.Impl.Sync
{
    /// <summary>
    /// Client of another disk server's API.
    /// </summary>
    public interface IApiDiskService
    {
    }
}
