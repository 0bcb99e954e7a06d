namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// It Decides order of taking data for more faster working strategy
    /// It is not good, because all this things can not be get from getting event and recurring simple,
    /// It will be invoke case if you will request all intervals from ends for the calendarModel
    /// We change all between timestamp on day(for paging) every loading round, 
    /// </summary>
    public enum EventIntervalType
    {
        /// <summary>
        /// Stored in EventRecurring.IntervalType as an int.
        /// </summary>
        Day = 0,
        Weak = 1,
        Year = 2
    }
}
