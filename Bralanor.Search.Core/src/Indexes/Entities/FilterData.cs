using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Entities;

/// <summary>
/// Описание фильтров
/// </summary>
public sealed class FilterData
{
    /// <summary>
    /// Имя фильтра
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Граничные значения интервала для int
    /// </summary>
    public List<int> IntItems { get; set; }
    /// <summary>
    /// Граничные значения интервала для string
    /// </summary>
    public List<string> StrItems { get; set; }
}
