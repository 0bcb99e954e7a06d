/*
 * Returns access rights as a list of catalog values.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.ModuleAccess
{
    public class AccessRightsResponceModel
    {
        public List<CatalogValue> Items { get; set; }
    }
}
