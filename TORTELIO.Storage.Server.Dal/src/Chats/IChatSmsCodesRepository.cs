/*
 * Empty internal class with no members, visible only inside this assembly.
 */
namespace TORTELIO.Storage.Server.Dal.Chats
{
    internal class IChatSmsCodesRepository { }
}
