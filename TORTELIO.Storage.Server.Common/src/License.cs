/*
 * Holds one license's data as plain auto-properties with no behaviour of its own. The values are
 * flags, counts, text values, a start and an end date, a list of users typed only as object, a
 * version number and a signature string.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Common
{
    public class License
    {
        public bool branding { get; set; }

        public int connections { get; set; }

        public bool customization { get; set; }

        public DateTime end_date { get; set; }

        public String light { get; set; }

        public String mode { get; set; }

        public String portal_count { get; set; }

        public int process { get; set; }

        public String test { get; set; }

        public String trial { get; set; }

        public String user_quota { get; set; }

        public bool whiteLabel { get; set; }

        public string customer_id { get; set; }

        public DateTime start_date { get; set; }

        public List<object> users { get; set; }

        public int version { get; set; }

        public string signature { get; set; }
    }
}
