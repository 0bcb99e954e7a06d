/*
 * Reads and writes tariffs and tariff history. Every tariff read goes through Fill, which derives
 * TotalPrice and, for yearly tariffs, rewrites Price as a monthly share. GetAll lists only enabled
 * tariffs, while GetById returns any. SaveHistory and Save insert when Id is zero or less and
 * otherwise update the row with that Id.
 */
using System.Collections.Generic;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Payments.Contracts.Entities;
using System;
using TORTELIO.Payments.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Impl.Payments
{
	public sealed class PaymentTariffRepository : RepositoryBase, IPaymentTariffRepository
	{
		private static readonly string _select = "SELECT * FROM [dbo].[Tariffs]";
		public PaymentTariffRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{

		}

		public List<PaymentTariff> GetAll()
		{
			var commandText = _select + " where [IsEnabled]=1";
			using (var connection = GetConnection())
			{
				var result = connection.Query<PaymentTariff>(string.Format(commandText),new { }).ToList();
				foreach (var item in result)
				{
					Fill(item);
				} 
				return result;
			}
		}
		private static void Fill(PaymentTariff t)
		{
			if(t == null)
            {
				return;
            }
			// Period types other than Day and Year keep the values they were read with.
			switch (t.PeriodType)
			{
				case PeriodType.Day:
					t.TotalPrice = t.Price + t.Price * t.Discount / 100;
					break;

				case PeriodType.Year:
					// The yearly price after discount is cut to an integer and then split over 12
					// months: Price 1200 with Discount 10 gives TotalPrice 1080 and Price 90.
					int total = (int)(t.Price - t.Price * t.Discount / 100);
					t.TotalPrice = total;
					t.Price = total / 12;
					break;
			}
		}
		public PaymentTariff GetById(int id)
		{
			var filter = " WHERE [Id]=@id";
			var commandText = _select + " " + filter;
			using (var connection = GetConnection())
			{
				var t = connection.Query<PaymentTariff>(commandText, new { id = id }).FirstOrDefault();
				// Fill returns at once on null, so an unknown Id yields null here.
				Fill(t);

				return t;
			}
		}

		public void SaveHistory(TariffHistory item)
		{
			// A new history row first clears IsActive on every row of its tenant, so afterwards
			// the inserted row is the only one of that tenant that can be active; the update
			// branch touches only the row with this Id.
			var commandText = "UPDATE  [dbo].[PaymentsHistory] SET [IsActive]=0 WHERE [TenantId]=@TenantId;INSERT INTO [dbo].[PaymentsHistory] ([Amount],[FinishDate],[StartDate],[IsActive],[QuotaId],[TenantId],[TariffId]) VALUES(@Amount,@FinishDate,@StartDate,@IsActive,@QuotaId,@TenantId,@TariffId)";

			if (item.Id > 0)
			{
				commandText = "UPDATE [dbo].[PaymentsHistory] SET [Amount]=@Amount,[FinishDate]=@FinishDate,[StartDate]=@StartDate,[IsActive]=@IsActive,[QuotaId]=@QuotaId,[TenantId]=@TenantId,[TariffId]=@TariffId WHERE [Id]= @id";
			}

			using (var connection = GetConnection())
			{
				connection.Execute(commandText, new { Amount = item.Amount, id = item.Id, FinishDate = item.FinishDate, StartDate = item.StartDate, IsActive = (int)item.IsActive, QuotaId = item.QuotaId, TenantId = item.TenantId, TariffId = item.TariffId, Timestamp = DateTime.UtcNow });
			}
		}

		public PaymentTariff Save(PaymentTariff item)
		{
			var commandText = "INSERT INTO [dbo].[Tariffs] ([GroupId],[Discount],[Json],[Name],[Price],[Type],[Period],[PeriodType],[Timestamp],[ExternalId]) VALUES(@GroupId,@Discount,@Json,@Name,@Price,@Type,@Period,@PeriodType,@Timestamp,@ExternalId)";

			if (item.Id > 0)
			{
				// Name, Price, GroupId, ExternalId and Timestamp are set only on insert. The item
				// is returned as given, and an insert does not read back its new Id.
				commandText = "UPDATE [dbo].[Tariffs] SET [Discount]=@Discount,[Json]=@Json,[Type]=@Type,[Period]=@Period,[PeriodType]=@PeriodType WHERE [Id]= @id";
			}

			using (var connection = GetConnection())
			{
				connection.Execute(commandText, new { Discount = item.Discount, id = item.Id, Json = item.Json, Type = (int)item.Type, Price = item.Price, Name = item.Name, Period = item.Period, ExternalId = item.ExternalId, GroupId = item.GroupId, PeriodType = (int)item.PeriodType, Timestamp = DateTime.UtcNow });
			}
			return item;
		}
	}
}
