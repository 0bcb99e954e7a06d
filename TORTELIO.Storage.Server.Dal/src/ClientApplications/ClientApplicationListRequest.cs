/*
 * Filter for listing client applications by device, with an option to include hidden ones.
 */
namespace TORTELIO.Storage.Server.Dal.ClientApplications
{
    public class ClientApplicationListRequest
    {
        public bool ShowHidden { get; set; }

        public string Device { get; set; }
    }
}
