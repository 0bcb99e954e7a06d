/*
 * Stores and looks up email invitations tied to event details, in the EventEmailInvite table. An
 * invitation can be found by message, by event, or as the latest one for an owner and uid, judged
 * by the highest Sequence. Insert silently skips rows that clash with the UIDX_EventEmailInvite
 * constraint. MarkAsOutdated sets State on every invitation with a lower Sequence for the same
 * owner and uid.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Events
{
	public class EventEmailInviteRepository: RepositoryBase, IEventEmailInviteRepository
	{
		/// <summary>
		/// Инициализирует новый экземпляр класса репозитория.
		/// </summary>
		/// <param name="connectionProvider"></param>
		public EventEmailInviteRepository (IConnectionProvider connectionProvider)
		: base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		/// <summary>
		/// MessageId is the lookup key and is not selected back. This is the only method here that
		/// takes a session context. It returns null when no row matches.
		/// </summary>
		public EventEmailInvite GetInviteByMessage (long messageId, ISessionContext sessionContext)
		{
			const string query = @"
SELECT ""EventDetailId"", ""Uid"", ""Sequence"", ""Method"", ""State"", ""CalDavBody""
FROM public.""EventEmailInvite"" WHERE ""MessageId"" = :messageId LIMIT 1";

			using (var cnn = GetConnection (sessionContext)) {
				return cnn.QueryFirstOrDefault<EventEmailInvite> (query, new { messageId });
			}
		}
		/// <summary>
		/// There is no ORDER BY, so when several rows share the event, which one is returned is not
		/// fixed.
		/// </summary>
		public EventEmailInvite GetInviteByEvent (long eventId)
		{
			const string query = @"
SELECT ""MessageId"", ""Uid"", ""Sequence"", ""Method"", ""State"", ""CalDavBody""
FROM public.""EventEmailInvite"" WHERE ""EventDetailId"" = :eventId LIMIT 1";

			using (var cnn = GetConnection ()) {
				return cnn.QueryFirstOrDefault<EventEmailInvite> (query, new { eventId });
			}
		}

		/// <summary>
		/// CalDavBody and Uid are not selected, so they keep their default values on the returned
		/// object.
		/// </summary>
		public EventEmailInvite GetLastInvite (long ownerId, string uid)
		{
			const string query = @"
SELECT ""MessageId"", ""EventDetailId"", ""Sequence"", ""Method"", ""State"" FROM public.""EventEmailInvite"" WHERE ""Uid"" = :uid AND ""OwnerId"" = :ownerId ORDER BY ""Sequence"" DESC LIMIT 1";
			using (var cnn = GetConnection ()) {
				return cnn.QueryFirstOrDefault<EventEmailInvite> (query, new { uid, ownerId });
			}
		}

		public void Insert (EventEmailInvite item)
		{
			const string query = @"
INSERT INTO public.""EventEmailInvite"" (""MessageId"", ""OwnerId"", ""AttachmentId"", ""Uid"", ""EventDetailId"", ""Sequence"", ""Method"", ""State"", ""CalDavBody"")
VALUES (:MessageId, :OwnerId, :AttachmentId, :Uid, :EventDetailId, :Sequence, :Method, :Status, :CalDavBody)
ON CONFLICT ON CONSTRAINT ""UIDX_EventEmailInvite"" DO NOTHING";
			using (var cnn = GetConnection ()) {
				// The item's properties are bound by name. A conflicting row raises no error and
				// inserts nothing.
				cnn.Execute (query, item);
			}
		}

		/// <summary>
		/// Only rows with a strictly lower sequence change. For example, beforeSequence 3 marks
		/// sequences 1 and 2 and leaves 3 as it is.
		/// </summary>
		public void MarkAsOutdated (long ownerId, string uid, int beforeSequence)
		{
			const string query = @"
UPDATE public.""EventEmailInvite"" SET ""State"" = :state WHERE ""Uid"" = :uid AND ""OwnerId"" = :ownerId AND ""Sequence"" < :beforeSequence";

			using (var cnn = GetConnection ()) {
				cnn.Execute (query, new {
					state = (int)InviteItemStatus.Outdated, uid, ownerId, beforeSequence
				});
			}
		}
	}
}
