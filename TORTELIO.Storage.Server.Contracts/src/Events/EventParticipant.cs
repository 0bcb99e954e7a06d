namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// Links one event to one participating entity; EntityType says how EntityId is to be read.
    /// </summary>
    public sealed class EventParticipant
    {
        public EventParticipant ()
        {
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the event identifier.
        /// </summary>
        /// <value>The event identifier.</value>
        public long EventId { get; set; }

        /// <summary>
        /// Gets or sets the entity identifier.
        /// </summary>
        /// <value>The entity identifier.</value>
        public long EntityId { get; set; }

        /// <summary>
        /// Gets or sets the type of the entity.
        /// </summary>
        /// <value>The type of the entity.</value>
        public EntityTypes EntityType { get; set; }

        /// <summary>
        /// Gets or sets the visit.
        /// </summary>
        /// <value>The visit.</value>
        public VisitType? Visit { get; set; }

        /// <summary>
        /// Access the participant has to the event. Visit stays null until an attendance choice is
        /// recorded.
        /// </summary>
        public AccessType AccessType { get; set; }
    }
}
