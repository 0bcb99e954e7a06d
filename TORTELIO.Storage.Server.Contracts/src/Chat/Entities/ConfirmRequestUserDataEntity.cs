/*
 * Profile data holding company, department, name and position as strings, plus a nullable
 * BirthDate.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class ConfirmRequestUserDataEntity
    {
        public string Company { get; set; }

        public string Department { get; set; }

        public string Name { get; set; }

        public string Position { get; set; }

        public DateTime? BirthDate { get; set; }
    }
}
