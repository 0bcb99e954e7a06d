/*
 * Describes one role with its type, name, customer, parent, owner and children as catalog values,
 * a creation date and an optional counter, next to several obsolete flat fields for customer id,
 * parent id and name, external id and change date.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Models.Roles
{
    public class RoleModel
    {
        public long Id { get; set; }

        [Obsolete("Delete")]
        public int? CustomerId { get; set; }
        
        public CatalogValue Customer { get; set; }

        public RoleType Type { get; set; }

        public string Name { get; set; }

        public CatalogValue Parent { get; set; }
        public CatalogValue Owner { get; set; }

        [Obsolete("Delete")]
        public long? ParentId { get; set; }

        [Obsolete("Delete")]
        public string ParentName { get; set; }

        [Obsolete("Delete")]
        public string ExternalId { get; set; }

        public DateTime CreateOfDate { get; set; }

        [Obsolete("Delete")]
        public DateTime? ChangeDate { get; set; }

        /// <summary>
        /// Counter is nullable, so a role can carry no count at all.
        /// </summary>
        public long? Counter { get; set; }
        
        public List<CatalogValue> Children { get; set; }
    }
}
