namespace TORTELIO.Storage.HostBase
{
    /// <summary>
    /// Values a host reads from its settings before the container is built.
    /// </summary>
    public static class HostBaseConstants
    {
        public static EsiaType EsiaType = EsiaType.Unknown;

        public static int DownloadCount = 100;
    }
}
