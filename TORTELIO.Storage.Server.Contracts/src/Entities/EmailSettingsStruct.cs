/*
 * Email settings body: a signature and a filter list; the constructor creates Sign, but Filters
 * stays null until it is set.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailSettingsStruct
    {
        #region Контрукторы 

        public EmailSettingsStruct()
        {
            Sign = new EmailSettingsSign();
        }

        #endregion

        public EmailSettingsSign Sign { get; set; }


        public List<EmailSettingsFilter> Filters { get; set; }
    }
}
