/*
 * Guest access shapes: the link handed out with its code, address and expiry time, and the name a
 * guest enters to join.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Гостевая ссылка на встречу.
public sealed class GuestLinkDto
{
    public string Code { get; set; }

    public string Url { get; set; }

    public DateTime ExpiresAt { get; set; }
}

// Имя гостя на странице встречи.
public sealed class GuestJoinRequest
{
    public string Name { get; set; }
}
