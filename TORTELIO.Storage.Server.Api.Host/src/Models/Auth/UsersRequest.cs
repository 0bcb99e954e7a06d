/*
 * Holds a list of user ids; the list stays null unless set.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.Auth
{
    public class UsersRequest
    {
        public List<long> UserIds { get; set; }	
    }
}
