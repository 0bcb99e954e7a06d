/*
 * Pairs a realm's Guid identifier with its name.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts
{
    public sealed class Realm
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
