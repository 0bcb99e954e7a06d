/*
 * Recording job state: running or complete, any error text, and the local file with its duration.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Состояние и итог egress — записи комнаты LiveKit в файл.
public sealed class EgressResult
{
    // Запись ещё идёт.
    public bool IsActive { get; set; }

    public bool IsComplete { get; set; }

    public string Error { get; set; }

    // Путь локального файла записи.
    public string LocalPath { get; set; }

    public TimeSpan? Duration { get; set; }
}
