/*
 * Caller identity the services receive: user id, customer id, name and email.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class DialogsUser
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }
}
