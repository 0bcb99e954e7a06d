namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// One changed field of a task activity.
    /// </summary>
    public sealed class ChangeItem
    {
        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }
}
