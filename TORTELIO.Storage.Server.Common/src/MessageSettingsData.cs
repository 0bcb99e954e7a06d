/*
 * Carries one setting as an id, a key, its text value and a Lang string.
 */
namespace TORTELIO.Storage.Server.Common
{
    public class MessageSettingsData {

        public long Id { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public string Lang { get; set; }
    }

}
