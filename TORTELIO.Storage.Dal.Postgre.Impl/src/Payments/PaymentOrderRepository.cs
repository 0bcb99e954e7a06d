/*
 * Stores payment orders and per-user payment details in PostgreSQL through Dapper, and each method
 * opens and disposes its own connection. Save(PaymentOrder) chooses between insert and update by
 * whether the order's Id is positive, then writes the returned id back onto the item.
 * Save(PaymentDetails) calls GetPaymentDetailsId first, so it updates a user's existing details
 * row or inserts a new one. The lookups share the Select prefix and return either a list or the
 * first match, with null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Payments.Contracts.Models;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Payments
{
    public sealed class PaymentOrderRepository : RepositoryBase, IPaymentOrderRepository
    {
        /// <summary>
        /// Selects every column, so rows map onto PaymentOrder by column name; each lookup appends
        /// its own WHERE clause.
        /// </summary>
        private const string Select = "SELECT * FROM public.\"Payments\"";
        public PaymentOrderRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }
        #region Implementation IPaymentOrderRepository

        public PaymentOrder Save(PaymentOrder item)
        {
            var sql = "INSERT INTO public.\"Payments\" (\"Json\",\"Description\",\"Status\",\"Amount\",\"OrderId\",\"ExternalId\",\"Type\",\"Url\",\"UserId\",\"ConfirmationToken\") VALUES(:Json,:Description,:Status,:Amount,:OrderId,:ExternalId,:Type,:Url,:UserId,:ConfirmationToken) RETURNING \"Id\";";
            // An Id of zero or less means a new row, and the INSERT hands back the generated Id
            // through RETURNING. A positive Id runs the UPDATE, which leaves Json, OrderId and
            // UserId as stored, and its trailing SELECT :id echoes the same id so ExecuteScalar
            // still yields a value.
            if (item.Id > 0)
            {
                sql = "UPDATE public.\"Payments\" SET \"ConfirmationToken\"=:ConfirmationToken,\"Description\"=:Description,\"Status\"=:Status,\"Amount\"=:Amount,\"ExternalId\"=:ExternalId,\"Type\"=:Type,\"Url\"=:Url WHERE \"Id\"=:id; SELECT :id";
            }

            using (var connection = GetConnection())
            {
                // One parameter object serves both statements, so it carries every name either one
                // uses; Status is cast to int so it is sent as a number.
                item.Id = connection.ExecuteScalar<int>(sql, new
                {
                    item.UserId,
                    item.Amount,
                    item.Url,
                    item.Description,
                    item.ExternalId,
                    item.Id,
                    item.OrderId,
                    status = (int)item.Status,
                    item.Type,
                    item.ConfirmationToken,
                    item.Json
                });
            }

            return item;
        }

        public PaymentDetails Save(PaymentDetails item)
        {
            // An existing row for this user turns the insert into an update of that user's row.
            var itemDetails = GetPaymentDetailsId(item.UserId);
            var json = item.Json;
            var saveSql = "INSERT INTO public.\"UserPaymentDetails\" (\"UserId\",\"Value\") VALUES(:UserId,:Value)";
            if (itemDetails != null)
            {
                saveSql = "UPDATE public.\"UserPaymentDetails\" SET \"Value\"=:Value where \"UserId\"=:userId";
            }

            using (var connection = GetConnection())
            {
                // Only the user id and the Json text, stored as Value, are written; the item is
                // returned unchanged.
                connection.Execute(saveSql, new {userId = item.UserId,Value=json});
            }

            return item;
        }

        public PaymentDetails GetPaymentDetailsId(int userId)
        {
            using (var connection = GetConnection())
            {
                // Timestamp is read but not copied into the result; when the user has no row,
                // FirstOrDefault gives null and so does the method.
                var details =  connection.Query<PaymentDetailsModel>("SELECT \"UserId\",\"Value\",\"Timestamp\" FROM \"UserPaymentDetails\" WHERE \"UserId\"=:userId LIMIT 1", new { userId }).FirstOrDefault();
                if (details != null)
                {
                    return new PaymentDetails() {UserId = details.UserId, Json = details.Value};
                }

                return null;
            }
        }

        public List<PaymentOrder> GetByUserId(int userId, PaymentStatus? status = null)
        {
            // The status predicate is added only when a status is given. For example,
            // GetByUserId(5) filters on the user alone, while GetByUserId(5, s) also requires
            // "Status" to equal (int)s.
            string where = " WHERE \"UserId\"=:userId";
            if (status != null)
            {
                where += " AND \"Status\" =:status";
            }
            var sql = $"{Select} {where}";
            using (var connection = GetConnection())
            {
                return connection.Query<PaymentOrder>(sql, new { userId, status = (int?)status }).ToList();
            }
        }

        public List<PaymentOrder> GetByStatus(PaymentStatus status)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<PaymentOrder>($"{Select} WHERE \"Status\" =:status", new { status }).ToList();
            }
        }

        public PaymentOrder GetId(long id)
        {
            using (var connection = GetConnection())
            {
                // Null when no payment has this id.
                return connection.Query<PaymentOrder>($"{Select} WHERE \"Id\"=:id", new {id}).FirstOrDefault();
            }
        }

        public PaymentOrder GetByExternalId(string id)
        {
            using (var connection = GetConnection())
            {
                // When several rows share an ExternalId, the first one returned is used, since no
                // ORDER BY is given.
                return connection.Query<PaymentOrder>($"{Select} WHERE \"ExternalId\"=:ExternalId", new { ExternalId = id }).FirstOrDefault();
            }
        }
        
        public PaymentOrder GetByOrderId(string id)
        {
            using (var connection = GetConnection())
            {
                // Same rule as the ExternalId lookup, with null when no row has this OrderId.
                return connection.Query<PaymentOrder>($"{Select} WHERE \"OrderId\"=:OrderId", new { OrderId = id }).FirstOrDefault();
            }
        }
        #endregion
    }
}
