/*
 * Binds the product-notification repository to the R7StorageServerConnection connection through
 * the RepositoryBase constructor, which is the class's only member in this declaration.
 */
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Notifications
{
	public partial class ProductNotificationRepository : RepositoryBase, IProductNotificationRepository
	{
		public ProductNotificationRepository():base(ConstsRepositories.R7StorageServerConnection)
		{
			
		}
	}
}
