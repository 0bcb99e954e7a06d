/*
 * Holds an LDAP attribute's Name and FromName, its string, list and byte values, and a Found flag.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.LDap
{
    public sealed class LdapAttributeModel
    {
        public string Name { get; set; }
        public string FromName { get; set; }
        public string Value { get; set; }
        public List<string> Values { get; set; }
        public bool Found { get; set; }
        public byte[] BytesValue { get; set; }

        public override string ToString()
        {
            // Value is cut to its first 120 characters, and Values and BytesValue are left out.
            return String.Format("Name:{0}; Found:{1}; FromName:{2}; Value:{3}", Name, Found, FromName, !String.IsNullOrWhiteSpace(Value) && Value.Length > 120 ? Value.Substring(0, 120) : Value);
        }
    }
}
