/*
 * Finds email notifications that are due, meaning never stamped or stamped at least a day ago, and
 * stamps a handled one with the current time. A caller reads with Get, processes each row, then
 * calls Update so that row drops out of the next day's window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Payments
{
    public sealed class EmailScheduleRepository : RepositoryBase, IEmailScheduleRepository
    {
        public EmailScheduleRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        public List<EmailSchedule> Get()
        {
            using (var connection = GetConnection())
            {
                return connection.Query<EmailSchedule>("SELECT \"Id\", \"Type\", \"Timestamp\" FROM public.\"EmailNotifications\" where \"Timestamp\" is null or \"Timestamp\"<=NOW() - INTERVAL '1 DAY'").ToList();
            }
        }

        public void Update(EmailSchedule item)
        {
            using (var connection = GetConnection())
            {
                // Only the Timestamp column changes, so the row becomes due again once a day has
                // passed after this call.
                connection.Execute("UPDATE public.\"EmailNotifications\" SET \"Timestamp\"=NOW() WHERE \"Id\"=:id", new { id = item.Id});
            }
        }

    }
}
