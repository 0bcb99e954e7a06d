/*
 * Support phone and email, both plain strings.
 */
namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    public sealed class SupportData
    {
        public string Phone { get; set; }
        public string Email { get; set; }
    }
}
