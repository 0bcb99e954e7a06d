/*
 * Pairs a message settings type and an email with an untyped argument array.
 */
namespace TORTELIO.Storage.Server.Services.Emails
{
    public class GetMessageEntity
    {
        public Server.Common.MessageSettingsTypeEnum Type { get; set; }

        public string Email { get; set; }

        public object[] Param { get; set; }
    }
}
