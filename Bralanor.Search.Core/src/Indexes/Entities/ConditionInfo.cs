using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Indexes.Entities;

/// <summary>
/// Информация об каждом условии запроса
/// </summary>
public sealed class ConditionInfo
{
    /// <summary>
    /// Дистанция
    /// </summary>
    public int? distance;

    /// <summary>
    /// в обе стороны или одну
    /// </summary>
    public bool? bothway;

    /// <summary>
    /// Условие для кажого слова
    /// </summary>
    public Occur? _condition;

    /// <summary>
    /// The right-hand word comes first (distance "before").
    /// </summary>
    public bool IsBackward;

    /// <summary>
    /// Является ли дистанцией
    /// </summary>
    public bool IsDistance
    {
        // Only null means "no distance"; a distance of 0 still makes this a distance condition.
        get { return distance.HasValue; }
    }
}
