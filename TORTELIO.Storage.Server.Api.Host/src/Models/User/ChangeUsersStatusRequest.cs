/*
 * Applies a single user status value to every id in the list.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Models.User
{
    public class ChangeUsersStatusRequest
    {
        public UserStatus Status { get; set; }
        
        public List<long> Ids { get; set; }
    }
}
