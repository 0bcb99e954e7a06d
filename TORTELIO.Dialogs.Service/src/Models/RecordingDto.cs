/*
 * Holds who started a chat call recording and when, and where its file and egress id are kept.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Запись звонка чата.
public sealed class RecordingDto
{
    public string EgressId { get; set; }

    public string FilePath { get; set; }

    public DateTime StartedAt { get; set; }

    public long StartedBy { get; set; }
}
