/*
 * Kinds of contact phone number; Mobile, Cell and Work reuse the numbers 2 and 3.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public enum ContactPhoneTypeEnum
    {
        IsBase = 1,
        MobilePhone = 2,
        WorkPhone = 3,
        Local = 4,

        Unknown = 0,
        Mobile = MobilePhone,
        Cell = MobilePhone,
        Work = WorkPhone
    }
}
