// Stand-in for Novell.Directory.Ldap: an attribute of an entry and its values.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Novell.Directory.Ldap
{
    public class LdapAttribute
    {
        private readonly List<byte[]> _values;

        public LdapAttribute(string name, string value)
            : this(name, new[] { Encoding.UTF8.GetBytes(value) })
        {
        }

        internal LdapAttribute(string name, IEnumerable<byte[]> values)
        {
            Name = name;
            _values = values.ToList();
        }

        public string Name { get; }

        /// <summary>The first value as UTF-8 text; null when there is none.</summary>
        public string StringValue => _values.Count == 0 ? null : Encoding.UTF8.GetString(_values[0]);

        public string[] StringValueArray => _values.Select(x => Encoding.UTF8.GetString(x)).ToArray();

        /// <summary>The first value as sent (binary attributes such as objectSid).</summary>
        public byte[] ByteValue => _values.Count == 0 ? null : _values[0];

        internal IEnumerable<byte[]> Values => _values;
    }
}
