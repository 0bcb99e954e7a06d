namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Error is negative; the others run in job order from Unknown to Done.
    /// </summary>
    public enum UserTaskStatus
    {
        Error = -1,

        Unknown = 0,

        Register = 1,

        Start = 2,

        Done = 3,
    }
}
