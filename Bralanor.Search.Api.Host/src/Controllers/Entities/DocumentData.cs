using System;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Controllers.Entities;

/// <summary>
/// Модель данных для опубликования документа
/// </summary>
public sealed class DocumentData
{
    /// <summary>
    /// Уникальный идентификатор
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Поля для индексирования
    /// </summary>
    public List<FieldDocumentData> Fields { get; set; }

    /// <summary>
    /// Дата/время публикации
    /// </summary>
    public DateTime? PublishTime { get; set; }

    /// <summary>
    /// Дата/время создания
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// Перезаписать существующий документ
    /// </summary>
    public bool Overwrite { get; set; }
}
