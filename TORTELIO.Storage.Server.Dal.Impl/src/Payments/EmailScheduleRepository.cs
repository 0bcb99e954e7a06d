/*
 * Picks email notifications that are due and stamps them. Get returns rows with no timestamp or
 * one at least a day old, and Update sets a row's timestamp to the current UTC time, which keeps
 * that row out of Get for a day.
 */
using System.Collections.Generic;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;

namespace TORTELIO.Storage.Server.Dal.Impl.Payments
{
	public sealed class EmailScheduleRepository : RepositoryBase, IEmailScheduleRepository
	{
		public EmailScheduleRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{

		}
		public List<EmailSchedule> Get()
		{
			// GETUTCDATE()-1 is one day before the current UTC time.
			var commandText = "SELECT [Id], [Type], [Timestamp]  FROM [dbo].[EmailNotifications] where [Timestamp] is null or [Timestamp]<=GETUTCDATE()-1";

			using (var connection = GetConnection())
			{
				return connection.Query<EmailSchedule>(commandText, null).ToList();
			}
		}

		public void Update(EmailSchedule item)
		{
			var commandText = "UPDATE [dbo].[EmailNotifications] SET [Timestamp]=GETUTCDATE() WHERE [Id]=@id";

			using (var connection = GetConnection())
			{
				connection.Execute(commandText, new { id = item.Id });
			}
		}
	}
}
