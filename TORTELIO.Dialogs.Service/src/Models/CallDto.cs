/*
 * Call data shapes: the details a client needs to join a media room, and a chat's call history
 * entry with the call's outcome nested inside it.
 */
namespace TORTELIO.Dialogs.Service.Models;

/// <summary>
/// Groups the server address, access token and room name with the participant's Identity and Name,
/// so a client can join using this object alone.
/// </summary>
public sealed class CallConnectionDto
{
    // Базовый WebSocket-URL сервера и access-токен для запрошенной комнаты.
    public string Url { get; set; }

    public string Token { get; set; }

    public string Room { get; set; }

    public string Identity { get; set; }

    public string Name { get; set; }

    public long? CallId { get; set; }
}

// Одна запись истории звонков в чате; данные разговора — в Call.
public sealed class CallHistoryItemDto
{
    public long CallId { get; set; }

    public long ChatId { get; set; }

    public DateTime CreatedAt { get; set; }

    public CallInfoDto Call { get; set; }
}

// Сам звонок: кто звонит, исход и длительность.
public sealed class CallInfoDto
{
    public CallStatus Status { get; set; }

    public bool IsVideo { get; set; }

    public long CallerId { get; set; }

    public DateTime? AnsweredAt { get; set; }

    public DateTime? EndedAt { get; set; }

    // Продолжительность разговора в секундах.
    public int? DurationSeconds { get; set; }
}
