/*
 * Records one user action with name, date, type, entity type, description and a hash. Its payload
 * is held both as a JSON string and as an untyped object.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.UserActions.Entities
{
    public sealed class UserActionData
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public string Name { get; set; }

        public DateTime Date { get; set; }

        public UserActionType Type { get; set; }

        public Contracts.EntityTypes EntityType { get; set; }

        public string Description { get; set; }

        public string Json { get; set; }

        public object Obj { get; set; }

        public string Hash { get; set; }
    }
}
