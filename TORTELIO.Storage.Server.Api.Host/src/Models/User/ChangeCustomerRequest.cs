/*
 * Moves the listed users to one customer given by int id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.User
{
    public class ChangeCustomerRequest
    {
        public List<long> UserIds { get; set; }
        
        public int CustomerId { get; set; }
    }
}
