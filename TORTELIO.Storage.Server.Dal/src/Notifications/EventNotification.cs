/*
 * Describes a stored event notification for one entity with a key, hash, date and status. Its
 * parameters are an ordered list of string key-value pairs, which, unlike a dictionary, allows
 * repeated keys.
 */
using TORTELIO.Storage.Server.Contracts;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Notifications
{
    public sealed class EventNotification
    {
        public long Id { get; set; }

        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public string Key { get; set; }

        public string Hash { get; set; }

        public DateTime Date { get; set; }

        public EventNotificationStatus Status { get; set; }

        public List<KeyValuePair<string, string>> Params { get; set; }
    }
}
