/*
 * Summary row for a role: id, name, creation date, an optional change date and the number of users
 * it holds.
 */
using System;
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class RoleInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public DateTime DateOfCreate { get; set; }

        public DateTime? ChangeDate { get; set; }

        public int UserCount { get; set; }
    }
}
