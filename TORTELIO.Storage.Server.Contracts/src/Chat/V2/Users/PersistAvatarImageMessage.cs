/*
 * Carries what storing an avatar image uses: the user task, the target avatar entities, the acting
 * user id, and the file's name, MIME type, storage id and length.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public sealed class PersistAvatarImageMessage
    {
        public UserTask UserTask { get; set; }

        public List<PersistAvatarEntity> Entities { get; set; }

        public long CurrentUserId { get; set; }
		
		public string FileName { get; set; }

        public string MimeType { get; set; }

		public string FileStorageId { get; set; }
		
        public long ContentLength { get; set; }
    }
}
