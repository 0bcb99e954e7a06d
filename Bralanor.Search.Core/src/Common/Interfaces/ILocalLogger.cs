/*
 * Logging contract with warn, info, debug and two error overloads, one taking an exception, plus
 * an IsDebug flag.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using System;

    public interface ILocalLogger
    {
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception ex);
        void Info(string message);

        void Debug(string message);

        bool IsDebug { get; }
    }
}
