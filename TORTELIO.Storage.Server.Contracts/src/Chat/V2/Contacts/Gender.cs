/*
 * Undefined aliases None, so default(Gender) is 0 under both names.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public enum Gender
    {
        None = 0,
        Male = 1,
        Female = 2,

        Undefined = None
    }
}
