/*
 * Mutable row giving a user a role string on one page, with an optional InheritanceSourcePageId
 * that holds a further page id.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Page-level permission of a user.
    /// </summary>
    public sealed class UserPageRoleEntity
    {
        public Guid Id { get; set; }
        public long UserId { get; set; }
        public Guid PageId { get; set; }
        public Guid? InheritanceSourcePageId { get; set; }
        public string Role { get; set; }
    }
}
