namespace TORTELIO.Dialogs.Service.Models;

public sealed class UpdateChatRequest
{
    public string Title { get; set; }

    public string Description { get; set; }

    // null — режим форума не меняется.
    public bool? IsForum { get; set; }
}

public sealed class MembersRequest
{
    public List<long> UserIds { get; set; } = new();
}

// Личные настройки чата; null — не менять.
public sealed class MemberSettingsRequest
{
    public bool? IsArchived { get; set; }

    public bool? IsMarkedUnread { get; set; }

    public bool? IsMuted { get; set; }

    public bool? IsPinned { get; set; }

    // Заглушить до этого времени (UTC).
    public DateTime? MutedUntil { get; set; }
}
