namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// The numeric values are the contract and must not be renumbered.
    /// </summary>
    public enum AvatarType
    {
        Contact = 0,
        User = 1,
        Room = 2,

        /// <summary>
        /// Names the callers use for the avatar of a user, or of contacts.
        /// </summary>
        Original = User,
        Medium = User,
        Full = User,
        Contacts = Contact
    }
}
