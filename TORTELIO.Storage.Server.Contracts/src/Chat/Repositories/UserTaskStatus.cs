/*
 * Lifecycle states of a background task: Error, Unknown, Register, Start and Done.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public enum UserTaskStatus
    {
        Error = -1,

        Unknown = 0,

        Register = 1,

        Start = 2,

        Done = 3,

        /// <summary>
        /// The names below are aliases with the same numbers, so Pending equals Register and Failed
        /// equals Error; two aliases of one value cannot both be switch cases.
        /// </summary>
        Pending = Register,
        Run = Start,
        Active = Start,
        InProcess = Start,
        InProgress = Start,
        IsRunning = Start,
        Started = Start,
        Complete = Done,
        Completed = Done,
        IsCompleted = Done,
        Success = Done,
        ActionCompleted = Done,
        Fail = Error,
        Failed = Error
    }
}
