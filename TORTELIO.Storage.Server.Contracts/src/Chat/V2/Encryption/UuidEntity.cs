/*
 * Holds a key UUID and its registration time; ExpirationDate is always seven days after
 * RegisterDate, computed on each read.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption
{
    public class UuidEntity
    {
        public string KeyUuid { get; set; }

        public DateTime RegisterDate { get; set; }

        public DateTime ExpirationDate => RegisterDate.AddDays(7);
    }
}
