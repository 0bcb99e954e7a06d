namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// FileAccessModifier values as the numbers FileEntity.AccessModifier holds.
    /// </summary>
    public static class AccessModifier
    {
        public const int Private = (int)FileAccessModifier.Private;
    }
}
