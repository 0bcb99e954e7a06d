/*
 * Chat folder shapes. FolderDto is what is returned, FolderRequest sends the same settings to
 * create or change a folder, and FolderOrderRequest reorders folders. A folder mixes per-type
 * include flags with unread and mute filters and an explicit chat list.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Папка чатов с настройками отбора и явным составом.
public sealed class FolderDto
{
    public long Id { get; set; }

    public string Title { get; set; }

    public string Emoji { get; set; }

    public short Position { get; set; }

    public bool IncludeDirect { get; set; }

    public bool IncludeGroups { get; set; }

    public bool IncludeChannels { get; set; }

    public bool OnlyUnread { get; set; }

    public bool ExcludeMuted { get; set; }

    public List<long> ChatIds { get; set; } = new();
}

// Переупорядочение папок: список идентификаторов в нужном порядке.
public sealed class FolderOrderRequest
{
    public List<long> FolderIds { get; set; } = new();
}

// Настройки папки при создании или изменении.
public sealed class FolderRequest
{
    public string Title { get; set; }

    public string Emoji { get; set; }

    public bool IncludeDirect { get; set; }

    public bool IncludeGroups { get; set; }

    public bool IncludeChannels { get; set; }

    public bool OnlyUnread { get; set; }

    public bool ExcludeMuted { get; set; }

    /// <summary>
    /// Starts empty, so a request without ChatIds names no explicit chats instead of carrying null.
    /// </summary>
    public List<long> ChatIds { get; set; } = new();
}
