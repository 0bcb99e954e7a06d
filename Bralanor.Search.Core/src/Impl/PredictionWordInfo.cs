using Bralanor.Search.Core.Common.Entities;

namespace Bralanor.Search.Core.Impl;

/// <summary>
/// Информация о слове для предсказания
/// </summary>
public sealed class PredictionWordInfo
{
    /// <summary>
    /// Ключ для быстрого доступа
    /// </summary>
    public string Key { get; set; }
    /// <summary>
    /// Окончания слова
    /// </summary>
    public string[] Ends { get; set; }
    /// <summary>
    /// Информация о термине
    /// </summary>
    public WordInfo WordInfo { get; set; }
}
