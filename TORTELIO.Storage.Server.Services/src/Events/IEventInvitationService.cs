/*
 * Declares the invitation workflow. It processes an incoming invite message with its CalDAV body,
 * replies with accept, decline, tentative or counter by message id, reads event detail, and sends
 * invites for an Event.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Events
{
    public interface IEventInvitationService
    {
        void ProcessInputInvite(EmailMessage message, User user, string calDavBody);

        void Accept(User user, long messageId);

        void Decline(User user, long messageId);

        void Tentative(User user, long messageId);

        /// <summary>
        /// messageId is an int here, while Accept, Decline and Tentative take a long.
        /// </summary>
        void Counter(User user, int messageId, EventCounterData dt);

        EventDataModel GetEventDetail(long messageId, User user);

        void SendInvite(User user, Event @event);
    }
}
