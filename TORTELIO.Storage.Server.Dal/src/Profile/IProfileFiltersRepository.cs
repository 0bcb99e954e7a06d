/*
 * Contract for the counted filter options of the profile user list. Departments, email activation
 * and user status have single-customer overloads that return ProfileCountedFilter lists.
 * Multi-customer overloads return CounterContainer values.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Profile.Entities;
using TORTELIO.Storage.Server.Dal.Users;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Profile
{
    public interface IProfileFiltersRepository
    {
        List<ProfileCountedFilter> GetDepartmentsFilter(int customerId);

        List<ProfileCountedFilter> GetEmailActivationFilter(int customerId);

        IEnumerable<CounterContainer<EmailActivationStatus>> GetEmailActivationFilter(IEnumerable<int> customerIds);

        /// <summary>
        /// Position, supervisor and customer filters take count and offset for paging and a like
        /// pattern for matching.
        /// </summary>
        IEnumerable<CounterContainer<UserPositionItem>> GetPositionFilter(IEnumerable<int> customerIds, int count, int offset, string like);

        IEnumerable<CounterContainer<User>> GetSupervisorFilter(IEnumerable<int> customerIds, int count, int offset, string like);

        List<ProfileCountedFilter> GetUserStatusFilter(int customerId);

        IEnumerable<CounterContainer<UserStatus>> GetUserStatusFilter(IEnumerable<int> customerIds);

        /// <summary>
        /// Returns a single int for one user type across the given customers, not a list.
        /// </summary>
        int GetUserTypeFilter(UserType userType, IEnumerable<int> customerIds);

        IEnumerable<CounterContainer<Customer>> GetCustomerFilter(IEnumerable<int> customerIds, int count, int offset, string like);
    }
}
