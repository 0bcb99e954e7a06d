/*
 * Carries the search text for an address lookup as one string.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Address
{
    public class AddressSearchRequest
    {
        public string Search { get; set; }
    }
}
