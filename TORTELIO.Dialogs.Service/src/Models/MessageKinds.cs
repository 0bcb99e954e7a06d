namespace TORTELIO.Dialogs.Service.Models;

// Виды сообщений как хранятся в колонке Kind (smallint).
public static class MessageKinds
{
    public const short Message = (short)MessageKind.Text;

    public const short Poll = (short)MessageKind.Poll;
}
