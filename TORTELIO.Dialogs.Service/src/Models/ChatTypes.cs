/*
 * Compares a raw stored chat type with ChatType values without converting it to the enum first.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Типы чатов как хранятся в колонке Type (smallint).
public static class ChatTypes
{
    /// <summary>
    /// True only for Group and Channel; every other stored value returns false.
    /// </summary>
    public static bool IsShared(short type) => type is (short)ChatType.Group or (short)ChatType.Channel;
}
