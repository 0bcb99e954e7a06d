// Stand-in for CalDav.Server.Contracts: an item of a calendar (an event).
namespace CalDav.Server.Contracts
{
    public interface ICalendarObject
    {
    }
}
