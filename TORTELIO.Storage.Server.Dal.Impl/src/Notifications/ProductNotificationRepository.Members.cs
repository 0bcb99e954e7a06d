using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Notifications
{
	public partial class ProductNotificationRepository
	{
		/// <summary>
		/// Null when no enabled notification has the key.
		/// </summary>
		public ProductNotificationContainer Get(string key)
		{
			using (var db = GetConnection())
				return db.Query<ProductNotificationContainer>("SELECT TOP (1) [Id], [Key], [Json] FROM [dbo].[ProductNotification] WHERE [Key] = @key AND [IsEnabled] = 1",
					new { key }, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Upsert keyed on Key; an update stamps ChangeAt in UTC.
		/// </summary>
		public void Save(ProductNotificationContainer info)
		{
			using (var db = GetConnection())
				db.Execute(@"UPDATE [dbo].[ProductNotification] SET [Json] = @Json, [IsEnabled] = @IsEnabled, [ChangeAt] = GETUTCDATE() WHERE [Key] = @Key;
					IF @@ROWCOUNT = 0 INSERT INTO [dbo].[ProductNotification]([Key], [Json], [IsEnabled]) VALUES(@Key, @Json, @IsEnabled);",
					new { info.Key, info.Json, info.IsEnabled }, commandType: CommandType.Text);
		}
	}
}
