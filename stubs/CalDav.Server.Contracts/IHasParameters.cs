// Stand-in for CalDav.Server.Contracts: a property value that carries iCalendar parameters (e.g. CN).
using System.Collections.Specialized;

namespace CalDav.Server.Contracts
{
    public interface IHasParameters
    {
        NameValueCollection GetParameters();
    }
}
