using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.UserQuotas
{
    /// <summary>
    /// Lists the users whose used space is calculated by a single message.
    /// </summary>
    public class CalculateUserSpaceMessage
    {
        /// <summary>
        /// Список ид-в пользователей для рассчета занимаемой площади.
        /// </summary>
        public List<long> UserIds { get; set; }
    }
}
