/*
 * Disposable term store: terms are fetched by text, id or id list, added in bulk, and looked up
 * through Find, while GetOrAdd takes an isUpperCase flag. TryLoad takes an optional cancellation
 * token, IsReady and ErrorMessage expose the store's state, and Export and Import move its
 * contents through a stream.
 */
using System.Threading;

namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Entities.Terms;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public interface ITermRepository : IDisposable
    {
        List<Term> GetAll();

        Term Get(string term);
        Term GetOrAdd(string term, bool isUpperCase);

        Term Get(long id);

        List<Term> Get(List<long> ids);

        void Add(List<string> items);

        /// <summary>
        /// Поиск слов, начинающихся с введенного фрагмента
        /// </summary>
        /// <param name="word">часть слова</param>
        /// <returns>Словоформы</returns>
        List<Term> Find(string word);

        void Save();

        bool IsReady();

        void Clear();

        void TryLoad(CancellationToken? cancellationToken = default);

        string ErrorMessage { get; }

        TermRepositoryInfo GetInfo();

        void Export(Stream stream);
        void Import(Stream stream);
    }
}
