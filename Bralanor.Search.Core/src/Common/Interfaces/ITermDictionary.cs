/*
 * Registry giving long ids to terms of type T, looked up by term and enumerated as ids. GetNew
 * returns id-term pairs, Append takes term-id pairs, and OnLoad handlers map a long to a
 * term-to-id dictionary.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using Bralanor.Search.Core.Common.Entities.Terms;
    using System;
    using System.Collections.Generic;

    public interface ITermDictionary<T> : IEnumerable<long>
    {
        long this[T word] { get; }

        event Func<long, Dictionary<T, long>> OnLoad;

        bool ContainsKey(T key);

        long Count { get; }

        /// <summary>
        /// Добавить слово
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Идентификатор нового или уже существующего слова</returns>
        long Add(T value);

        List<Tuple<long, T>> GetNew();

        long MaxId { get; }

        void Refresh();

        void Append(IEnumerable<Tuple<T, long>> terms);
    }
}
