/*
 * Get takes no filter arguments and returns a list; Update takes one EmailSchedule.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    public interface IEmailScheduleRepository
    {
        List<EmailSchedule> Get();
        void Update(EmailSchedule schedule);
    }
}
