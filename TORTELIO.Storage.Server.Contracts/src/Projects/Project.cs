/*
 * Project record whose equality is based on Id alone. Two instances with the same Id but different
 * fields are equal and give the same hash in sets or as dictionary keys.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class Project
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Color { get; set; }

        public long? ImageId { get; set; }

        public string Key { get; set; }

        public string ExternalId { get; set; }

        public int CustomerId { get; set; }

        public ProjectType Type { get; set; }

        public long OwnerId { get; set; }

        public long? ParentId { get; set; }

        public long Order { get; set; }

        public long? IconId { get; set; }

        public ProjectFlags Flags { get; set; }

        public int? TemplateId { get; set; }

        public ProjectStatus Status { get; set; }

        public DateTime? Timestamp { get; set; }

        public override bool Equals(object obj)
        {
            // The reference check returns early for the same instance, before the type test.
            if (obj == this) return true;
            // Null or any object that is not a Project is unequal.
            if (!(obj is Project p)) return false;
            return Id == p.Id;
        }

        /// <summary>
        /// Hashing Id alone keeps the hash consistent with Equals, so Id should not change while
        /// the object is a key in a hash-based collection.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
    }
}
