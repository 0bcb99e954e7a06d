/*
 * Request body for the admin send action: the recipient user ids, plus the subject and body to
 * send.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{
    public class CustomerSendEmailMesssage
    {
        public List<long> UserIds { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }
    }

}
