/*
 * Mutable row linking one user to one form with a role string, plus an optional creator id and a
 * creation time.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Form-level role of a user.
    /// </summary>
    public sealed class UserFormRoleEntity
    {
        public Guid Id { get; set; }
        public long UserId { get; set; }
        public Guid FormId { get; set; }
        public string Role { get; set; }
        public long? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
