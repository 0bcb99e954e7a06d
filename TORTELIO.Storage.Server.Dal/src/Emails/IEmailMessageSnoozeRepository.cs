/*
 * Declares a repository contract that has no members to implement.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailMessageSnoozeRepository
    {
    }
}
