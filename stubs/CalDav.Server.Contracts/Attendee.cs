// Stand-in for CalDav.Server.Contracts: an ATTENDEE of an event, "mailto:" address with its name as CN.
using System.Collections.Specialized;
using System.Net.Mail;

namespace CalDav.Server.Contracts
{
    public class Attendee : IHasParameters
    {
        public Attendee(MailAddress address)
        {
            Address = address;
        }

        internal MailAddress Address { get; }

        public NameValueCollection GetParameters()
        {
            var parameters = new NameValueCollection();
            if (!string.IsNullOrEmpty(Address.DisplayName))
            {
                parameters["CN"] = Address.DisplayName;
            }

            return parameters;
        }

        public override string ToString()
        {
            return "mailto:" + Address.Address;
        }
    }
}
