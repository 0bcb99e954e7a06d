using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Repositories.Entities;
using System;

namespace Bralanor.Search.Core.Indexes.Entities;

/// <summary>
/// Информация об индексе
/// </summary>
public sealed class IndexRepositoryInfo
{
    /// <summary>
    /// Название индекса
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Готов ли к работе
    /// </summary>
    public bool IsReady { get; set; }
    /// <summary>
    /// Колличество слов в памяти
    /// </summary>
    public long InMemoryTermCount { get; set; }
    /// <summary>
    /// Количество слов в индексе
    /// </summary>
    public long TermCount { get; set; }
    /// <summary>
    /// Размер индекса
    /// </summary>
    public long IndexSize { get; set; }
    /// <summary>
    /// Количество документов в памяти
    /// </summary>
    public long LoadDocumentCount { get; set; }
    /// <summary>
    /// Уникальные документы в журнале изменений индекса
    /// </summary>
    public long UniqueCount { get; set; }
    /// <summary>
    /// Количество документов на диске
    /// </summary>
    public long Total { get; set; }
    /// <summary>
    /// Состояния индекса
    /// </summary>
    public IndexState State { get; set; }

    /// <summary>
    /// Defaults to DateTime.MinValue until it is set.
    /// </summary>
    public DateTime LastUsage { get; set; }

    /// <summary>
    /// Null unless an error text has been assigned.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// An int count, unlike the long counters above; it defaults to 0.
    /// </summary>
    public int ShardReady { get; set; }

    public int ShardCount { get; set; }

    /// <summary>
    /// Loaded share of the shards in percent.
    /// </summary>
    public int Progress { get; set; }

    /// <summary>
    /// Null unless term repository details are assigned.
    /// </summary>
    public TermRepositoryInfo TermRepositoryInfo { get; set; }

}
