/*
 * Grants access to one module for each id in the list.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.ModuleAccess
{
    public class AddRightsRequestModel
    {
        public List<long> Ids { get; set; }
        public Modules Module { get; set; }
    }
}
