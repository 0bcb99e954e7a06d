/*
 * Stores one user's settings as a JSON string.
 */
namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    public sealed class UserSetting
    {
        public long UserId { get; set; }

        public string Json { get; set; }
    }
}
