namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// State of a stored file.
    /// </summary>
    public enum FileStatus
    {
        Normal = 0,
        Uploaded = 1,
    }
}
