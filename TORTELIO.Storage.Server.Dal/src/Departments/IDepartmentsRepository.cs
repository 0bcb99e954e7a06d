/*
 * Department store contract: list groups per customer, add one, get one by id, set a user's
 * department and read a main user name by id.
 */
using System.Collections.Generic;

using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Dal.Departments
{
    public interface IDepartmentsRepository
    {
        IEnumerable<GroupEntity> GetAll(int customerId);

        GroupEntity Add(GroupEntity department);

        GroupEntity Get(long id);

        void UpdateUserDepartment(long userId, long departmentId);

        string GetMainUserName(long id);
    }
}
