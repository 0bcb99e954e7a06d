/*
 * Contract for the email invites tied to events. An invite is found by message, by event or as the
 * latest for an owner and uid, and invites below a sequence number can be marked outdated.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public interface IEventEmailInviteRepository
    {
        EventEmailInvite GetInviteByMessage(long messageId, ISessionContext sessionContext);

        EventEmailInvite GetInviteByEvent(long eventId);

        EventEmailInvite GetLastInvite(long ownerId, string uid);

        void Insert(EventEmailInvite item);

        void MarkAsOutdated(long ownerId, string uid, int beforeSequence);
    }
}
