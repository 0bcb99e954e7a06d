using Bralanor.Search.Core.Common.Entities.Terms;

namespace Bralanor.Search.Core.Searcher;

/// <summary>
/// Score stays null unless highlighting is requested or the order field is RELEVANCE.
/// </summary>
public sealed class ShortDocs
{
    /// <summary>
    /// Null when external ids were deferred.
    /// </summary>
    public string? ExternalId;
    /// <summary>
    /// Id документа
    /// </summary>
    public long Id;
    /// <summary>
    /// Релевантность найденного документа
    /// </summary>
    public double? Score;
    /// <summary>
    /// Условия, по которым был найден документ
    /// </summary>
    public List<Term>? Terms;
    public HighlightFieldResult? Highlights;
    /// <summary>
    /// Дата публикаци
    /// </summary>
    public DateTime? Published;
    /// <summary>
    /// Последнее изменение документа
    /// </summary>
    public DateTime? Timestamp;

    public override string ToString()
    {
        return $"ExternalId:{ExternalId};Score:{Score};";
    }
}
