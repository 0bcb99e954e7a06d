/*
 * Role record that can point to a parent role, with RoleWithCounter adding a Count. GetAll turns
 * the chain of parents into a flat list.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    public class Role
    {
        public Role() { }

        public long Id { get; set; }

        public int? CustomerId { get; set; }

        public RoleType Type { get; set; }

        public string Name { get; set; }

        public long? ParentId { get; set; }

        public string ExternalId { get; set; }

        public Role Parent { get; set; }

        /// <summary>
        /// Returns this role first, then each ancestor, nearest first: role C with parent B, whose
        /// parent is A, gives [C, B, A]. It follows the Parent objects, not ParentId, so ancestors
        /// appear only if Parent is filled in.
        /// </summary>
        public List<Role> GetAll()
        {
            var list = new List<Role> { this };

            for (var x = Parent; x != null; x = x.Parent)
                list.Add(x);
            return list;
        }

        public System.DateTime Timestamp { get; set; }

        public System.DateTime? ChangeDate { get; set; }

        public long? OwnerId { get; set; }
    }

    public class RoleWithCounter : Role
    {
        public int Count { get; set; }
    }
}
