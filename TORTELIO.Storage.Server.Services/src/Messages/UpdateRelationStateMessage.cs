/*
 * Carries an owner id, a related contact id and a relation state held as a plain int.
 */
namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class UpdateRelationStateMessage
    {
        public long OwnerId { get; set; }
        public long RelationContactId { get; set; }
        public int State { get; set; }
    }
}
