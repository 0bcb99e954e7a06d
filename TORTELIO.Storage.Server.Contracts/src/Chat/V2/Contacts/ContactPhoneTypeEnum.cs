namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public enum ContactPhoneTypeEnum
    {
        IsBase = 1,
        MobilePhone = 2,
        WorkPhone = 3,
        /// <summary>
        /// Local has the same value 3 as WorkPhone, so the two cannot be told apart once stored.
        /// </summary>
        Local = 3,

        Unknown = 0,
        Mobile = MobilePhone,
        Cell = MobilePhone,
        Work = WorkPhone
    }
}
