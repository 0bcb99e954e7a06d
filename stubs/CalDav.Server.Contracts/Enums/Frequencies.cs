// Stand-in for CalDav.Server.Contracts: the FREQ of an RRULE.
namespace CalDav.Server.Contracts.Enums
{
    public enum Frequencies
    {
        Daily,
        Weekly,
        Monthly,
        Yearly
    }
}
