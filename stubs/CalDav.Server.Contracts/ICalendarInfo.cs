// Stand-in for CalDav.Server.Contracts: a calendar as the CalDAV server lists it.
namespace CalDav.Server.Contracts
{
    public interface ICalendarInfo
    {
        string ID { get; }
    }
}
