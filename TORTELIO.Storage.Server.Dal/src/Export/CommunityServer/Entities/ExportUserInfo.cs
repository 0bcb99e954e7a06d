/*
 * Holds one user row read by CommunityServerRepository's user query, with each property filled
 * from the column alias of the same name.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    /// <summary>
    /// User profile read for export; ExternalId is the user's id in the export source.
    /// </summary>
    public class ExportUserInfo
    {
        public string ExternalId { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// Built by CONCAT_WS from first and last name, so it is just the first name when the last
        /// name is null.
        /// </summary>
        public string Name { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        /// <summary>
        /// Null when the user has no core_usersecurity row, because of the LEFT JOIN.
        /// </summary>
        public string PasswordHash { get; set; }

        public string Position { get; set; }

        public string Location { get; set; }

        public string Contacts { get; set; }

        /// <summary>
        /// Comes from a CASE that yields only 0 or 1, so it is always Female or Male.
        /// </summary>
        public SexExport Sex { get; set; }

        public DateTime? BirthDate { get; set; }

        public DateTime? CreatedOn { get; set; }

        /// <summary>
        /// Taken from u.tenant.
        /// </summary>
        public int Tenant { get; set; }
    }
}
