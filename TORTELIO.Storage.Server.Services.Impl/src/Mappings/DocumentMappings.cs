/*
 * Converts storage-layer document, directory, link and file records into the service models, and
 * service links back into storage links, field by field. Enum values are converted with casts, so
 * each pair of enums must keep matching numeric values. Related records such as a favorite or a
 * read mark become booleans through a null check.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Mappings
{
    /// <summary>
    /// Stored documents, directories and files as the services hand them out.
    /// </summary>
    public static class DocumentMappings
    {
        /// <summary>
        /// IsFavorite and IsRead are true whenever the Favorite or Read record is present, whatever
        /// it holds. The Status cast keeps the stored number as it is.
        /// </summary>
        public static DocumentDataModel Map(this DocumentInfo item)
        {
            return new DocumentDataModel
            {
                Id = item.Id,
                FileId = item.FileId,
                OriginalFileId = item.OriginalFileId,
                PreviewFileId = item.PreviewFileId,
                OfflineFileId = item.OfflineFileId,
                OwnerId = item.OwnerId,
                Name = item.Name,
                Description = item.Description,
                DirectoryId = item.DirectoryId,
                Timestamp = item.Timestamp,
                Date = item.Date,
                Status = (DocumentStatus)item.Status,
                Type = item.Type,
                IsFavorite = item.Favorite != null,
                IsRead = item.Read != null,
                Size = item.Size,
                MimeType = item.MimeType,
                OriginalMimeType = item.OriginalMimeType
            };
        }

        /// <summary>
        /// IsShared tells that rights were given on the directory; its owner gets AccessType Owner.
        /// </summary>
        public static DocumentDirectoryDataModel Map(this DocumentDirectory item, User user)
        {
            // Only ownership sets AccessType: a null user, or any user who is not the owner, gets
            // None even when IsShared is true.
            return new DocumentDirectoryDataModel
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                ParentId = item.ParentId,
                IconId = item.IconId,
                Type = item.Type,
                SendNotification = item.SendNotification,
                Order = item.Order,
                Color = item.Color,
                Timestamp = item.Timestamp,
                OwnerId = item.OwnerId,
                AuthorId = item.AuthorId,
                IsShared = item.HasRights,
                AccessType = user != null && item.OwnerId == user.Id ? AccessType.Owner : AccessType.None
            };
        }

        /// <summary>
        /// A stored link as the services hand it out, and back.
        /// </summary>
        public static LinkItem Map(this Dal.Files.LinkItem item)
        {
            // A null stored link maps to null rather than throwing, so a lookup result can be
            // passed straight through.
            return item == null ? null : new LinkItem
            {
                Id = item.Id,
                Uid = item.Uid,
                Hash = item.Hash,
                EntityId = item.EntityId,
                UserId = item.UserId,
                Version = item.Version,
                LifeTime = (LinkLifeTimeType)item.LifeTime,
                Timestamp = item.Timestamp,
                EntityType = item.EntityType,
                AccessType = item.AccessType,
                Password = item.Password,
                ExpirationDate = item.ExpirationDate,
                IsAnonymous = item.IsAnonymous
            };
        }

        /// <summary>
        /// Expects a non-null item, since its fields are read directly. LifeTime is cast by number
        /// into the storage enum.
        /// </summary>
        public static Dal.Files.LinkItem Map(this LinkItem item)
        {
            return new Dal.Files.LinkItem
            {
                Id = item.Id,
                Uid = item.Uid,
                Hash = item.Hash,
                EntityId = item.EntityId,
                UserId = item.UserId,
                Version = item.Version,
                LifeTime = (Dal.Files.LinkLifeTimeType)item.LifeTime,
                Timestamp = item.Timestamp,
                EntityType = item.EntityType,
                AccessType = item.AccessType,
                Password = item.Password,
                ExpirationDate = item.ExpirationDate,
                IsAnonymous = item.IsAnonymous
            };
        }

        /// <summary>
        /// AccessModifier is cast by number into FileAccessModifier. Status is copied with no
        /// conversion.
        /// </summary>
        public static FileDataModel Map(this FileEntity item)
        {
            return new FileDataModel
            {
                Id = item.Id,
                Name = item.Name,
                Status = item.Status,
                MimeType = item.MimeType,
                Size = item.Size,
                Description = item.Description,
                OwnerId = item.OwnerId,
                Timestamp = item.Timestamp,
                AccessModifier = (FileAccessModifier)item.AccessModifier
            };
        }
    }
}
