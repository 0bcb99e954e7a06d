namespace TORTELIO.Dialogs.Service.Models;

// Присутствие и статус пользователя, как их видят другие.
public sealed class PresenceDto
{
    public long UserId { get; set; }

    public bool IsOnline { get; set; }

    public DateTime? LastSeenAt { get; set; }

    // Был недавно — когда точное время скрыто.
    public bool LastSeenRecently { get; set; }

    public string StatusEmoji { get; set; }

    public string StatusText { get; set; }

    public DateTime? StatusUntil { get; set; }
}

// Личные настройки: «не беспокоить», последний визит, статус.
public sealed class UserSettingsDto
{
    public bool DndEnabled { get; set; }

    // Минуты от полуночи.
    public int DndFrom { get; set; }

    public int DndTo { get; set; }

    // Дни недели битами, по биту на день.
    public int DndDays { get; set; }

    public bool ShowLastSeen { get; set; }

    public string StatusEmoji { get; set; }

    public string StatusText { get; set; }

    public DateTime? StatusUntil { get; set; }
}

public sealed class UserStatusRequest
{
    public string Emoji { get; set; }

    public string Text { get; set; }

    public DateTime? Until { get; set; }
}

// Пользователь из каталога для показа в чатах.
public sealed class UserDto
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    // Должность сотрудника.
    public string Position { get; set; }
}

// Карточка пользователя.
public sealed class UserProfileDto
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    public string Position { get; set; }
}
