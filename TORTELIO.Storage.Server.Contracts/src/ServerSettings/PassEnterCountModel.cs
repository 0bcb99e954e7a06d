/*
 * On/off switch plus a count for password entry attempts.
 */
namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    public class PassEnterCountModel
    {
        public bool Enabled { get; set; }

        public int Count { get; set; }
    }
}
