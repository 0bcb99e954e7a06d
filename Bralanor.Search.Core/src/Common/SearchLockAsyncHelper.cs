using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Common;

/// <summary>
/// Вспомогательный класс для ограничения числа параллельных поисков.
/// </summary>
public static class SearchLockAsyncHelper
{
    /// <summary>
    /// Глобальный семафор для ограничения общего количества параллельных поисков.
    /// </summary>
    private static readonly SemaphoreSlim GlobalSemaphore = new(50, 50);

    /// <summary>
    /// Ожидает и захватывает место в глобальном семафоре.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public static async Task Register(CancellationToken cancellationToken = default)
    {
        // If cancelled while waiting, no slot is taken and Release must not be called.
        await GlobalSemaphore.WaitAsync(cancellationToken)
                             .ConfigureAwait(false);
    }

    /// <summary>
    /// Освобождает ранее захваченное место в глобальном семафоре.
    /// </summary>
    public static void Release()
    {
        GlobalSemaphore.Release();
    }
}
