/*
 * Contract for reading a customer's LDAP sync schedule and storing its last date.
 */
using TORTELIO.Storage.Server.Dal.Import.Entities;

namespace TORTELIO.Storage.Server.Dal.Import
{
    public interface ILdapSyncScheduleRepository
    {
        LdapSyncSchedule Get(int customerId);

        void SetLastDate(LdapSyncSchedule schedule);
    }
}
