// Stands in for the maker's bus framework (Bralanor.Msa): the logging contract the hosts implement.
using System;

namespace Bralanor.Msa.Common
{
    public interface ILocalLogger
    {
        bool IsErrorEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsFatalEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        void Debug(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void Info(string message);
        void Warn(string message);
    }
}
