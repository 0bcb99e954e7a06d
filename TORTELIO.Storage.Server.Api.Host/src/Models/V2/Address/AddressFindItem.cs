/*
 * One address search hit with an id, a name and a postal index.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Address
{
    public class AddressFindItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string PostIndex { get; set; }
    }
}
