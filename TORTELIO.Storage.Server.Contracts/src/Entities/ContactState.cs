namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Deleted is -1, so non-negative values are the live states.
    /// </summary>
    public enum ContactState
    {
        Deleted = -1,
        /// <summary>
        /// Не принят
        /// </summary>
        NotAproved = 0,
        /// <summary>
        /// Принят
        /// </summary>
        Active = 1,
    }

}
