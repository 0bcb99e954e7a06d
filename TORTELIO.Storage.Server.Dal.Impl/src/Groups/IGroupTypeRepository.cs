/*
 * Contract for saving group type entities and listing them per customer.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Impl.Groups
{
	public interface IGroupTypeRepository
	{
		GroupTypeEntity Save(GroupTypeEntity item);

		List<GroupTypeEntity> Get(int customerId);
	}
}
