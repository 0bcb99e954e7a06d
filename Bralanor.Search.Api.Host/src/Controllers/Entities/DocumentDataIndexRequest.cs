using System;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Controllers.Entities;

/// <summary>
/// Модель данных для опубликования документов
/// </summary>
public sealed class DocumentDataIndexRequest
{
    /// <summary>
    /// Список документов для опубликования
    /// </summary>
    public List<DocumentData> Items { get; set; }

    /// <summary>
    /// Дата для карты индекса/дата индексирования документа (по умолчанию - now)
    /// </summary>
    /// <example>2022-12-22</example>
    public DateTime? Date { get; set; }

    /// <summary>
    /// Имя индекса
    /// </summary>
    /// <example>company</example>
    public string IndexName { get; set; }
}
