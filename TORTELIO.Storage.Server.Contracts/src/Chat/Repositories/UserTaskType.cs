/*
 * Kinds of background job a UserTask can run, stored as integers.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public enum UserTaskType
    {
        Unknown = 0,

        ConvertDocument = 1,

        CopyDirectory = 2,

        DeleteDirectory = 3,

        MoveDirectory = 4,

        ArchiveDirectory = 5,

        UploadFileToFolderStorage = 6,

        UploadFileToStorage = 7,

        ExportDataFromCs = 8,

        PersistAvatar = 9,

        ELMA = 10,

        DocumentServer = 11,

        /// <summary>
        /// Copying is an alias of UploadFileToFolderStorage and shares value 6, so it is not a
        /// separate type.
        /// </summary>
        Copying = UploadFileToFolderStorage
    }
}
