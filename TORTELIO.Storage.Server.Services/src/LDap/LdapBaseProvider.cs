/*
 * Abstract base for directory providers: it keeps the LdapSettings given at construction, which
 * can only be set from inside the class, and requires subclasses to turn a user and password into
 * a Contact and to list all users as contacts.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.LDap
{
    public abstract class LdapBaseProvider
    {
        public LdapSettings Settings { get; private set; }

        public LdapBaseProvider(LdapSettings settings)
        {
            Settings = settings;
        }

        public abstract Contact Auth(string user, string password);

        public abstract List<Contact> GetAllUsers();
    }
}
