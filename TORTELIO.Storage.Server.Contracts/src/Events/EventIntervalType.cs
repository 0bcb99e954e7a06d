namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// The values are stored, and EventRecurringType relies on them: 0 is daily, 1 is weekly, and 2
    /// with month arrays covers monthly and yearly.
    /// </summary>
    public enum EventIntervalType
    {
        //Standard CalDAV intervals (RFC5545)
        Day = 0,
        /// <summary>
        /// The stored name is Weak, and EventRecurringType documents refer to it by that name.
        /// </summary>
        Weak = 1,
        Year = 2,
    }
}
