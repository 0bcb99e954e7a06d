/*
 * What a matching filter does: move the email or remove it.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public enum EmailFilterAction
    {
        Move = 0,


        Remove = 1,
    }
}
