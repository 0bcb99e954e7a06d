/*
 * Describes a disposable runner: Start is handed an action that takes a cancellation token, and
 * Error is an event typed as UnhandledExceptionEventHandler.
 */
namespace Bralanor.Search.Core.Common
{
    using System;
    using System.Threading;

    /// <summary>
    /// Повторить
    /// </summary>
    public interface IRepeater : IDisposable
    {
        void Start(Action<CancellationToken> onRepeat);

        event UnhandledExceptionEventHandler Error;
    }
}
