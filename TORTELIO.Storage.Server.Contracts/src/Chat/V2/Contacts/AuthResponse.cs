/*
 * Authentication result: a token set, a state string, a short user view and a list of module names
 * the user may access.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class AuthResponse
    {
        public AuthTokenEntity Tokens { get; set; }
        public string State { get; set; }
        public Users.ChatUserShort User { get; set; }
        public List<string> ModulesAccess { get; set; }
    }
}
