/*
 * Selects one relation list of a WordInfonyms object by type, defaulting to synonyms.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Types;

namespace Bralanor.Search.Core.Common.Extensions;

public static class WordInfonymsExtensions
{
    /// <summary>
    /// Список инфонимов по типу
    /// </summary>
    /// <param name="wordInfo">Объект данных</param>
    /// <param name="type">Тип</param>
    /// <returns>Список инфонимов</returns>
    public static ICollection<string> GetInfoByType(this WordInfonyms wordInfo, WordInfonymsType type = WordInfonymsType.Synonym)
    {
        // Known types return the object's own collection; any other value gets a fresh empty list,
        // so adding to it leaves wordInfo untouched.
        return type switch
        {
            WordInfonymsType.Synonym => wordInfo.Synonyms,
            WordInfonymsType.Antonym => wordInfo.Antonyms,
            WordInfonymsType.Hyperonym => wordInfo.Hyperonyms,
            WordInfonymsType.Hyponym => wordInfo.Hyponyms,
            WordInfonymsType.Holonym => wordInfo.Holonyms,
            WordInfonymsType.Meronym => wordInfo.Meronyms,
            _ => new List<string>()
        };
    }
}
