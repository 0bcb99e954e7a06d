/*
 * Stores payment orders and per-user payment details in SQL Server through Dapper; each method
 * opens and disposes its own connection from GetConnection. Saving an order inserts or updates
 * depending on Id and writes the resulting key back onto the item. Saving details first looks up
 * the user's existing row with GetPaymentDetailsId and then inserts or updates by user. The
 * readers add a WHERE clause to a shared SELECT * and return null or an empty list when nothing
 * matches.
 */
using System.Collections.Generic;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Payments.Contracts.Entities;
using System;
using TORTELIO.Payments.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Impl.Payments
{
	public sealed class PaymentOrderRepository : RepositoryBase, IPaymentOrderRepository
	{
		private static readonly string _select = "SELECT * FROM [dbo].[Payments]";
		public PaymentOrderRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{

		}

		public PaymentOrder Save(PaymentOrder item)
		{
			// A new row's key comes back from @@identity and is assigned to item.Id below; the
			// update branch echoes @id, so the same assignment leaves the Id unchanged.
			var commandText = "INSERT INTO [dbo].[Payments] ([Json],[Description],[Status],[Amount],[OrderId],[ExternalId],[Type],[Url],[UserId],[ConfirmationToken]) VALUES(@Json,@Description,@Status,@Amount,@OrderId,@ExternalId,@Type,@Url,@UserId,@ConfirmationToken) ; select @@identity;";

			if (item.Id > 0)
			{
				// Json, OrderId and UserId are written only on insert; an update leaves them as
				// stored.
				commandText = "UPDATE [dbo].[Payments] SET [ConfirmationToken]=@ConfirmationToken,[Description]=@Description,[Status]=@Status,[Amount]=@Amount,[ExternalId]=@ExternalId,[Type]=@Type,[Url]=@Url WHERE [Id]=@id; SELECT @id";
			}

			using (var connection = GetConnection())
			{
				item.Id = connection.ExecuteScalar<int>(commandText, new { UserId = item.UserId, Amount = item.Amount, Url = item.Url, Description = item.Description, ExternalId = item.ExternalId, id = item.Id, OrderId = item.OrderId, Status = (int)item.Status, Type = item.Type, ConfirmationToken = item.ConfirmationToken, Json = item.Json });
			}
			return item;
		}

		public PaymentDetails Save(PaymentDetails item)
		{
			// The existence check runs on its own connection; a non-null result switches the
			// command to an update keyed by UserId.
			var t = GetPaymentDetailsId(item.UserId);
			string json = item.Json;
			var commandText = "INSERT INTO [dbo].[UserPaymentDetails] ([UserId],[Value]) VALUES(@UserId,@Value)";
			if (t != null)
				commandText = "UPDATE [dbo].[UserPaymentDetails] SET [Value]=@Value where [UserId]=@userId";

			using (var connection = GetConnection())
			{
				connection.Execute(commandText, new { UserId = item.UserId, Value = json });
			}
			return item;
		}

		public PaymentDetails GetPaymentDetailsId(int userId)
		{
			var filter = " WHERE [UserId]=@userId";
			var commandText = "SELECT TOP 1 [UserId],[Value],[Timestamp] FROM [dbo].[UserPaymentDetails] " + filter;
			using (var connection = GetConnection())
			{
				var payment = connection.Query<PaymentDetailsModel>(commandText, new { userId }).FirstOrDefault();
				if (payment != null)
				{
					// The stored Value column is returned as the Json property.
					return new PaymentDetails() { UserId = payment.UserId, Json = payment.Value};
				}
				return null;
			}
		}

		public List<PaymentOrder> GetByUserId(int userId, PaymentStatus? status = null)
		{
			var filter = " WHERE [UserId]=@userId";
			// With no status the filter matches every order of the user, and the status parameter
			// is still sent, as null.
			if (status.HasValue)
			{
				filter += " AND [Status] =@status";
			}
			var commandText = _select + " " + filter;
			using (var connection = GetConnection())
			{
				return connection.Query<PaymentOrder>(commandText, new
				{
					userId = userId,
					status = (int?)status
				}).ToList();
			}
		}

		public List<PaymentOrder> GetByStatus(PaymentStatus status)
		{
			var filter = " WHERE [Status] =@status";
			var commandText = _select + " " + filter;
			using (var connection = GetConnection())
			{
				return connection.Query<PaymentOrder>(commandText, new
				{
					status = status
				}).ToList();
			}
		}

		public PaymentOrder GetId(long id)
		{
			var filter = " WHERE [Id]=@id";
			var commandText = _select + " " + filter;
			using (var connection = GetConnection())
			{
				// FirstOrDefault gives null when no row has this Id.
				return connection.Query<PaymentOrder>(commandText, new { id = id }).FirstOrDefault();
			}
		}
		public PaymentOrder GetByExternalId(string id)
		{
			var filter = " WHERE [ExternalId]=@ExternalId";
			var commandText = _select + " " + filter;
			using (var connection = GetConnection())
			{
				// Returns the first match, or null when no order carries this external id.
				return connection.Query<PaymentOrder>(commandText, new { ExternalId = id }).FirstOrDefault();
			}
		}
		public PaymentOrder GetByOrderId(string id)
		{
			var filter = " WHERE [OrderId]=@OrderId";
			var commandText = _select + " " + filter;
			using (var connection = GetConnection())
			{
				return connection.Query<PaymentOrder>(commandText, new { OrderId = id }).FirstOrDefault();
			}
		}
	}
}
