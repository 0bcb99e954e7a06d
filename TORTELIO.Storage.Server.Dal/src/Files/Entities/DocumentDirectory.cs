/*
 * Models a document directory with its tree position, display data, ownership and deletion state,
 * plus a copy method and a Name;Id text form.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentDirectory
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Hash { get; set; }

        public string Color { get; set; }

        public string Description { get; set; }

        public long? ParentId { get; set; }
        
        public int Order { get; set; }
        
        public DirectoryType Type { get; set; }
        
        public int CustomerId { get; set; }

        public long? IconId { get; set; }

        public bool IsDeleted { get; set; }

        public long? PatternId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuthorId { get; set; }
        
        public DateTime? Timestamp { get; set; }

        public bool SendNotification { get; set; }

        public bool HasRights { get; set; }

        public long? Size { get; set; }

        public long? SourceParentId { get; set; }

        /// <summary>
        /// Copies fifteen fields into a new object. Id, Color, HasRights and Size stay at their
        /// defaults, so the copy has Id 0, Color null, HasRights false and Size null. Callers that
        /// need these values must set them afterwards.
        /// </summary>
        public DocumentDirectory Clone()
        {
            return new DocumentDirectory()
            {
                CustomerId = CustomerId,
                Description = Description,
                Hash = Hash,
                IconId = IconId,
                IsDeleted = IsDeleted,
                PatternId = PatternId,
                OwnerId = OwnerId,
                AuthorId = AuthorId,
                Timestamp = Timestamp,
                SendNotification = SendNotification,
                Type = Type,
                Name = Name,
                Order = Order,
                ParentId = ParentId,
                SourceParentId = SourceParentId
            };
        }

        /// <summary>
        /// Gives text like "Reports;42", Name first and then Id.
        /// </summary>
        public override string ToString()
        {
            return $"{Name};{Id}";
        }
    }
}
