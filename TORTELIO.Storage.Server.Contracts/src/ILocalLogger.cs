using System;

namespace TORTELIO.Storage.Server.Contracts
{
    /// <summary>
    /// Вспомогательный контракт для выполнения задач, которые 
    /// еще не переведены на контракты, но уже требуют логирования
    /// </summary>
    public interface ILocalLogger
    {
        /// <summary>
        /// Callers can check these before building costly messages.
        /// </summary>
        bool IsErrorEnabled { get; }

        bool IsDebugEnabled { get; }

        bool IsFatalEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        void Debug (string message);

        void Info (string message);

        void Warn (string message);

        void Error (string message);

        /// <summary>
        /// Logs an error together with its exception.
        /// </summary>
        void Error (string message, Exception ex);
    }
}
