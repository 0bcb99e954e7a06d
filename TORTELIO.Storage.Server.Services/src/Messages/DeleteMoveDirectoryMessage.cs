namespace TORTELIO.Storage.Server.Services.Messages
{
    /// <summary>
    /// User deletion that also hands documents and folders over to TransferUserId when one is set.
    /// </summary>
    public class DeleteMoveDirectoryMessage: DeleteUserMessage
    {
        /// <summary>
        /// Пользователь, которому передается документ/папка
        /// </summary>
        public long? TransferUserId { get; set; }
    }
}
