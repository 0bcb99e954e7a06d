/*
 * Stored email settings keyed by id; the constructor creates Struct, so a new item does not start
 * with it null.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailSettingsItem
    {
        public EmailSettingsItem()
        {
            Struct = new EmailSettingsStruct();
        }

        public long Id { get; set; }


        public EmailSettingsStruct Struct { get; set; }
    }
}
