namespace TORTELIO.Storage.Server.Services.FileStorages
{
    /// <summary>
    /// Names of storage directories. They are static readonly rather than const, so other
    /// assemblies read the value at run time.
    /// </summary>
    public static class FileStorageConsts
    {
        /// <summary>
        /// Директория для "обычных" файлов
        /// </summary>
        public static readonly string Default = "Default";

        /// <summary>
        /// Директория для файлов к почте
        /// </summary>
        public static readonly string Emails = "Emails";

        /// <summary>
        /// Директория для аватаров
        /// </summary>
        public static readonly string Avatar = "Avatar";

        /// <summary>
        /// Директория с эмблемами
        /// </summary>
        public static readonly string R7Default = "R7Default";
    }
}
