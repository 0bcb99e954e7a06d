using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Common;

/// <summary>
/// Периодически выполняет операцию в фоне.
/// После каждого выполнения ждёт заданный интервал до следующего запуска.
/// Исключения операции (кроме отмены) подавляются.
/// </summary>
internal sealed class PeriodicExecutor : IDisposable
{
    private readonly TimeSpan _interval;

    private readonly Func<CancellationToken, Task> _operation;

    private readonly CancellationTokenSource _cts;

    private Task? _executionTask;

    private bool _disposed;

    /// <summary>Создаёт с асинхронной операцией и интервалом в <see cref="TimeSpan"/>.</summary>
    /// <param name="operation">Асинхронная функция для периодического выполнения.</param>
    /// <param name="interval">Интервал между запусками.</param>
    public PeriodicExecutor(Func<CancellationToken, Task> operation, TimeSpan interval)
    {
        _interval = interval;
        _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        _cts = new CancellationTokenSource();
    }

    /// <summary>Создаёт с синхронной операцией и интервалом в <see cref="TimeSpan"/>.</summary>
    /// <param name="operation">Синхронный код для периодического выполнения.</param>
    /// <param name="interval">Интервал между запусками.</param>
    public PeriodicExecutor(Action<CancellationToken> operation, TimeSpan interval)
        : this(token =>
        {
            operation(token);
            return Task.CompletedTask;
        }, interval)
    { }

    /// <summary>Запускает периодическое выполнение в фоне.</summary>
    public void Start()
    {
        if (_executionTask != null)
        {
            throw new InvalidOperationException("Executor уже запущен.");
        }

        // Start works only once; StopAsync clears the task but the token stays cancelled, so a
        // restart loop exits at once.
        _executionTask = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Останавливает выполнение и возвращает <see cref="Task"/>,
    /// что бы можно было дождаться окончательного завершения цикла.
    /// </summary>
    public async Task StopAsync()
    {
        if (_executionTask == null)
        {
            return;
        }

        // Cancellation reaches both the running operation and the delay; both exit the loop
        // through OperationCanceledException.
        _cts.Cancel();
        try
        {
            await _executionTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        { }
        finally
        {
            _executionTask = null;
        }
    }

    /// <summary>
    /// Синхронная версия <see cref="StopAsync"/>.
    /// </summary>
    public void Stop()
    {
        StopAsync().GetAwaiter().GetResult();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Выполнение операции.
            try
            {
                // Any exception other than cancellation is swallowed and the loop still waits the
                // interval before retrying.
                await _operation(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            { }

            // Пауза до следующего запуска.
            try
            {
                await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Освобождает ресурсы (отменяет CTS, ждёт завершения, освобождает).</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Waits synchronously for the loop to end before disposing the token source, so the loop
        // never sees a disposed source.
        _cts.Cancel();
        try
        {
            _executionTask?.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        { }

        _cts.Dispose();
        _disposed = true;
    }
}
