/*
 * Bundles an uploaded avatar file, meaning its name, MIME type, stream and length, with the
 * entities it applies to and an original storage id.
 */
using System.Collections.Generic;
using System.IO;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public sealed class AvatarUpdateData
    {
        public List<PersistAvatarEntity> Entities { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }

        public Stream FileStream { get; set; }

		public string OriginalFileStorageId { get; set; }	
        
		public long ContentLength { get; set; }
    }
}
