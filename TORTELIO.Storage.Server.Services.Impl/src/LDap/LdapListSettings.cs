/*
 * Loads the list of directory servers from the lDapListSettings configuration section when the
 * object is constructed. Each child entry needs a non-empty endPoint and a type that parses as
 * LdapType. Entries failing either check are skipped silently, and IsActive becomes true once at
 * least one entry is accepted.
 */
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Services.LDap;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.LDap
{
    public class LdapListSettings : SettingsBase, ILdapListSettings
    {
        public List<LdapSettings> List { get; private set; }
        public bool IsActive { get; set; }

        protected override string SectionName => "lDapListSettings";

        public LdapListSettings()
        {
            var confItems = GetElement(true);

            List = new List<LdapSettings>();

            if (confItems != null)
            {
                foreach (var item in confItems.GetChildren())
                {
                    var endPointVal = item.GetSection("endPoint")?.Value;

                    if (!string.IsNullOrEmpty(endPointVal))
                    {
                        var userVal = item.GetSection("user")?.Value;
                        var passVal = item.GetSection("password")?.Value;
                        var postfix = item.GetSection("loginPostfix")?.Value;

                        LdapType ldapType;
                        // Enum.TryParse returns false for a missing type value, so an entry
                        // without a type is dropped. The user, password and loginPostfix values
                        // may be null.
                        bool isValid = Enum.TryParse<LdapType>(item.GetSection("type")?.Value, out ldapType);

                        if (isValid)
                        {
                            List.Add(new LdapSettings(endPointVal, userVal, passVal, ldapType, postfix));
                            IsActive = true;
                        }
                    }
                }
            }
        }
    }
}
