namespace TORTELIO.Storage.Server.Contracts
{
    /// <summary>
    /// Тип доступа для файлов
    /// </summary>
    public enum AccessTypeFile
    {
        /// <summary>
        /// Read is 0, so an unset value means read access.
        /// </summary>
        Read = 0,

        Write = 1
    }
}
