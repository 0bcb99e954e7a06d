/*
 * Registers a list of symmetric key entities for one Jid, and answers with a key uuid plus
 * register and expiration dates.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption
{
    public class RegisterSymKeysRequest
    {
        public string Jid { get; set; }
        public List<SymKeyEntity> SymKeys { get; set; }
    }

    public class RegisterSymKeysResponse
    {
        public string SymKeyUuid { get; set; }
        public DateTime RegisterDate { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
