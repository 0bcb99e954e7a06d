/*
 * Holds activity figures for one Date and CustomerId: visitor, sign-in, document and file counts,
 * plus a general Count.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Core
{
    public sealed class UserActivity
    {
        public DateTime Date { get; set; }

        public int CustomerId { get; set; }

        public int Visitors { get; set; }

        public int Auths { get; set; }

        public int Documents { get; set; }

        public int Files { get; set; }

        public int Count { get; set; }
    }
}
