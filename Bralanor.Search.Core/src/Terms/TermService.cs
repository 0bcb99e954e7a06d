/*
 * Turns text into term matches. The morphology splits the text into tokens, each word's main forms
 * are looked up as terms, and each form's frequency record is fetched or created through the
 * frequency repository. Synonym lookups reuse the same path for each single-word synonym, with
 * correction turned off. Frequency queries pass straight through to the frequency repository.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Common.Types;

namespace Bralanor.Search.Core.Terms
{
    internal sealed class TermService : ITermService
    {
        private readonly IMorphology _morphology;
        private readonly ITermRepository _termRepository;
        private readonly ITermFrequencyRepository _termFrequencyRepository;

        private readonly IWordInfonymsRepository _synonyms;


        public TermService(IMorphology morphology, ITermRepository termRepository,
            ITermFrequencyRepository termFrequencyRepository,
            IWordInfonymsRepository synonyms)
        {
            _morphology = morphology;
            _termRepository = termRepository;
            _termFrequencyRepository = termFrequencyRepository;
            _synonyms = synonyms;
        }

        private readonly object _sync = new object();


        /// <summary>
        /// Same as Get with correction turned on.
        /// </summary>
        public List<TermMatchFound> Get(string text)
        {
            return Get(text, true);
        }

        /// <summary>
        /// Symbol and number tokens are skipped. Every main form of every other token yields one
        /// match carrying the original token's word, start, length and position, so a token with
        /// two main forms gives two matches at the same place. Main forms are upper-cased to fit
        /// the term repository's keys; a form the repository does not know comes back as null and
        /// is passed on to GetOrAdd as it is.
        /// </summary>
        public List<TermMatchFound> Get(string text, bool correction)
        {
            var result = new List<TermMatchFound>();

            if (string.IsNullOrEmpty(text)) return result;
            var tokens = _morphology.GetMatch(text);

            foreach (var token in tokens)
            {
                if (token.Type is MatchTokenType.Symbol or MatchTokenType.Number)
                {
                    continue;
                }

                _ = token.Type;

                List<string> mainForms = null;


                mainForms = _morphology.GetMainForm(token.Word, correction);


                if (mainForms is not null)
                {
                    foreach (var mainForm in mainForms)
                    {
                        var wordLine = mainForm.ToUpperInvariant();

                        var word = _termRepository.Get(wordLine);

                        var mi = new TermMatchFound(Increment(word), token.Word,
                            token._StartIndex, token._Length, token._Position);

                        result.Add(mi);
                    }
                }
            }

            return result;
        }


        public TermFrequency GetTermFrequency(string mainForm)
        {
            return _termFrequencyRepository.Get(mainForm);
        }

        /// <summary>
        /// Synonyms that contain a space are skipped; each remaining one is matched through Get
        /// with correction off, and all matches are joined. Unknown text gives an empty list.
        /// </summary>
        public List<TermMatchFound> GetSynonyms(string text)
        {
            var result = new List<TermMatchFound>();
            var line = _synonyms.Get(text, WordInfonymsType.Synonym);
            if (line is null) return result;

            foreach (var item in line)
            {
                if (item.Contains(' ')) continue;

                result.AddRange(Get(item, false));
            }

            return result;
        }

        private TermFrequency Increment(Term wordForm)
        {
            return _termFrequencyRepository.GetOrAdd(wordForm);
        }

        public long GetCount()
        {
            return _termFrequencyRepository.GetCount();
        }

        public List<TermFrequency> GetAll()
        {
            return _termFrequencyRepository.GetAll();
        }
    }
}
