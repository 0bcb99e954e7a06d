namespace TORTELIO.Storage.Server.Contracts
{
    /// <summary>
    /// Тип доступа для события
    /// </summary>
    public enum AccessTypeEvent
    {
        /// <summary>
        /// Values are fixed explicitly and must not be renumbered.
        /// </summary>
        View = 0,

        Change = 1,

        Delete = 2
    }
}
