/*
 * Maps a login, or a single settings entry, to the directory provider object that handles it,
 * using the configured server list.
 */
using TORTELIO.Storage.Server.Services.LDap;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Services.Impl.LDap
{
    public class LdapProviderResolver : ILdapProviderResolver
    {
        private readonly ILdapListSettings _settings;

        public LdapProviderResolver(ILdapListSettings settings)
        {
            _settings = settings;
        }

        public LdapBaseProvider ResolveByLogin(string login)
        {
            var set = _settings.List.FirstOrDefault(x => x.LoginPostfix != null && login.Contains(x.LoginPostfix));

            if (set == null)
                throw new Exception("Unknown LDap provider for login: " + login);
            
            return ResolveByType(set);
        }

        public LdapBaseProvider ResolveByType(LdapSettings settings)
        {
            switch (settings.Type)
            {
                case LdapType.Ad:
                    {
                        return new ActiveDirectoryProvider(settings);
                    }
                case LdapType.LDap:
                    {
                        return null;
                    }
            }

            // Reached for any type the switch does not handle.
            throw new Exception($"Unknown LDap provider for type: {settings.Type}");
        }
    }
}
