/*
 * Defines the input for creating a user and for updating one. Both carry login, name, password,
 * role ids and tabs. Creation also sets the customer, while an update names the user by Id and
 * also sets his status.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Users;

namespace TORTELIO.Storage.Server.Services
{
    public class UserCreateOptions
    {
        public int CustomerId { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public List<long> Roles { get; set; }

        public List<UserTab> Tabs { get; set; }
    }

    /// <summary>
    /// An empty Password keeps the current one.
    /// </summary>
    public class UserUpdateOptions
    {
        public long Id { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public UserStatus Status { get; set; }

        public List<long> Roles { get; set; }

        public List<UserTab> Tabs { get; set; }
    }
}
