using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using AccessType = TORTELIO.Storage.Server.Contracts.AccessType;

namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    public sealed class EventParticipant
    {
        public long Id { get; set; }
        public long EventId { get; set; }
        /// <summary>
        /// Пользователь, канал или что либо другое что может быть
        /// перенесено в эвент(план)
        /// </summary>
        /// <value>The entity identifier.</value>
        public long EntityId { get; set; }
        public EntityTypes EntityType { get; set; }
        /// <summary>
        /// Null when no answer has been recorded.
        /// </summary>
        public VisitType? Visit { get; set; }

        public AccessType AccessType { get; set; }

    }
}
