namespace TORTELIO.Storage.Server.Contracts.Messages
{
    /// <summary>
    /// Класс предназначен для отправки письма-приглашения на почту
    /// </summary>
    public sealed class SendInviteEmailMessage : SendEmailMessage
    {

    }
}
