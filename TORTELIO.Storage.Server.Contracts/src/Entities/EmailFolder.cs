/*
 * An email folder with its parent link, display type and order, owner id, external id and mail
 * account id.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailFolder
    {
        public long Id { get; set; }


        public string Name { get; set; }


        public string Description { get; set; }


        public long? ParentId { get; set; }


        /// <summary>
        /// Parent carries the ancestor chain, whose GetTree yields the path names from the root;
        /// ParentId holds only the direct parent's id.
        /// </summary>
        public EmailFolderParent Parent { get; set; }

        #region Свойства с настройками отображения папки 

        /// <summary>
        /// Type is a flags enum, so one folder may carry several markers at once.
        /// </summary>
        public EmailFolderType Type { get; set; }


        public int Order { get; set; }

        #endregion

        #region Производные свойства 

        public DateTime? Timestamp { get; set; }


        public long OwnerId { get; set; }


        public string ExternalId { get; set; }


        public long UserEmailId { get; set; }

        #endregion
    }
}
