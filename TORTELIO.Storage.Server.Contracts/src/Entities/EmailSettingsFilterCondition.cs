/*
 * One filter test: which email field, how to compare, and the value to compare with.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailSettingsFilterCondition
    {
        public string Value { get; set; }


        public EmailFilterCondition Type { get; set; }


        public EmailField Field { get; set; }
    }
}
