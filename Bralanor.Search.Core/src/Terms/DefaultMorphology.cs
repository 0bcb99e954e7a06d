/*
 * Maps the words of a text to dictionary entries (lexises) and their main forms, and can replace
 * misspelled words using a corrector. The word selector splits text into tokens, and each token
 * goes through Get. Get tries an exact dictionary hit first, then an optional add, then the
 * corrector, and finally stemming, which also writes the generated forms into the dictionary. One
 * dictionary is shared by every method. It is filled from *.terms files on a background task
 * started by the constructor, so lookups made before loading finishes see only part of the
 * dictionary. The text-rebuilding methods put the replaced words back together with the original
 * gaps between tokens.
 */
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Correctors;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Impl;
using Bralanor.Search.Core.Terms.Selectors;
using System.Text;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Terms
{
    /// <summary>
    /// Основная реализация морфологического анализатора
    /// Сдесь содержится лемматизация, и необходимые вспомогательные методы для различных задач.
    /// </summary>
    public sealed class DefaultMorphology : IMorphology
    {
        /// <summary>
        /// Lexises and Dictionary return the same instance that was passed to or created by the
        /// constructor.
        /// </summary>
        public IWordDictionary Lexises => _lexises;

        private readonly IWordDictionary _lexises;
        private readonly IStemming _stemming;
        /// <summary>
        /// Root directory searched recursively for *.terms files; it comes from the given settings
        /// or from a new DefaultSettings when none are passed.
        /// </summary>
        private readonly string _folder;
        private readonly IWordSelector _wordSelector;

        private CorrectorService _corrector;

        private readonly object _sync = new object();
        /// <summary>
        /// Matches a run of digits anywhere in the word, so a mixed token such as "abc1" is also
        /// treated as numeric by the correction check.
        /// </summary>
        private readonly Regex _regexNumber = new Regex(@"[\d]+");

        /// <summary>
        /// Serializes appends to the additional terms file between concurrent callers.
        /// </summary>
        private readonly object _fileSync = new object();

        /// <summary>
        /// Set during folder loading to a path ending in "additional.terms"; it stays null until
        /// the background load reaches such a file.
        /// </summary>
        private string _additionalFileName;

        public DefaultMorphology(IWordDictionary wordDictionary, IWordSelector wordSelector, IStemming stemming, IDefaultSettings defaultSettings = null)
        {
            _lexises = wordDictionary;
            _stemming = stemming;
            _folder = (defaultSettings ?? new DefaultSettings()).CurrentDirectory;
            _wordSelector = wordSelector;
            // The load is started but not awaited, so the constructor returns before any file is
            // read, and exceptions thrown by the task are not observed here.
            Task.Factory.StartNew(() =>
            {
                LoadFromFolder(this._folder, Encoding.UTF8);
            });
            
            // The corrector is built over the same dictionary, so its candidates come from the
            // words that dictionary holds.
            _corrector = new CorrectorService(wordDictionary);
        }
        public DefaultMorphology(IWordDictionary wordDictionary, IWordSelector wordSelector, IDefaultSettings defaultSettings = null) : this(wordDictionary, wordSelector, new DefaultSteamer(), defaultSettings)
        {            
        }
        public DefaultMorphology(IWordSelector selector, IDefaultSettings defaultSettings = null) : this(new WordDictionary(), selector, new DefaultSteamer(), defaultSettings)
        {
        }
        /// <summary>
        /// Uses a fresh WordDictionary and an IndexWordSelector together with the given stemmer.
        /// </summary>
        public DefaultMorphology(IStemming stemming, IDefaultSettings defaultSettings = null) : this(new WordDictionary(), new IndexWordSelector(), stemming, defaultSettings)
        {

        }

        public IWordDictionary Dictionary => _lexises;

        public IWordSelector WordSelector => _wordSelector;

        /// <summary>
        /// Получить совпадения
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public List<MatchWordToken> GetMatch(string text)
        {
            // Tokens come entirely from the selector, and every text method here relies on their
            // Word, Original, start index and length.
            return _wordSelector.GetMatch(text);
        }

        public List<WordMainFormFound> GetMainForms(string text, bool correction)
        {            
            return GetMainForms(text, correction, false);
        }
        public List<WordMainFormFound> GetMainForms(string text, bool correction, bool addIfNotExists)
        {
            // Produces one result per token in selector order, including non-word tokens.
            var matches = GetMatch(text);
            var found = new List<WordMainFormFound>(matches.Count);
            foreach (var mathToken in matches)
            {
                var matchNumber = _regexNumber.Match(mathToken.Word);
                //вообще-то получается, что исправлять можно все слова, но исправление слов распознанных как цифры совершенно бессмысленно.

                var useCorrection = correction && mathToken.Type == MatchTokenType.Word && !matchNumber.Success;
                // With add false, Get returns an exact hit, or corrector matches when allowed, or
                // the stemming fallback.
                var lex = Get(mathToken.Word, useCorrection);
                var correctionFirstWord = lex.CorrectedItems.FirstOrDefault();
                // Only the first corrected candidate is written back to the token.
                if (lex.IsCorrected && !string.IsNullOrEmpty(correctionFirstWord))
                {
                    mathToken.CorrectedWord = correctionFirstWord;
                }
                var wordMainForm = new WordMainFormFound
                {
                    MatchWordToken = mathToken,
                    Lexis = lex.Items
                };
                found.Add(wordMainForm);
                // Retries only word tokens that found nothing; because wordMainForm.Lexis is the
                // same list as lex.Items, the retry results are appended to the entry already in
                // found.
                if(addIfNotExists && !lex.Items.Any() && mathToken.Type == MatchTokenType.Word)
                {
                    AddNewWord(mathToken.Word);
                    lex = Get(mathToken.Word, useCorrection);
                    wordMainForm.Lexis.AddRange(lex.Items);
                }

            }

            return found;
        }

        public string GetMainFormText(string text)
        {
            if(string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var matches = GetMatch(text);
            // lastIndex marks the end of the previous token, so that the text between tokens can
            // be copied unchanged.
            int lastIndex = 0;
            StringBuilder s = new StringBuilder(text.Length);
            foreach (var mathToken in matches)
            {
                if (!string.IsNullOrEmpty(mathToken?.Word))
                {
                    var mainForms = GetMainForm(mathToken.Word, false);
                    var startWord = string.Empty;
                    // Example: for "Cats run" with tokens (0,4) and (5,3), the first token gets no
                    // prefix and lastIndex becomes 4; the second gets the prefix " " and lastIndex
                    // becomes 8. A token starting before lastIndex gets no prefix.
                    if (mathToken._StartIndex > 0 && mathToken._StartIndex > lastIndex)
                    {
                        startWord = text.Substring(lastIndex, mathToken._StartIndex - lastIndex);
                    }
                    lastIndex = mathToken._StartIndex + mathToken._Length;
                    var newWord = mainForms.FirstOrDefault();
                    // If the token has no main form, the token's Word is written instead.
                    if (string.IsNullOrEmpty(newWord))
                    {
                        s.Append($"{startWord}{mathToken.Word}");
                    }
                    else
                    {
                        s.Append($"{startWord}{newWord}");
                    }
                }
            }

            // Copies any text after the last token, such as trailing punctuation.
            if (lastIndex < text.Length)
            {
                s.Append($"{text.Substring(lastIndex, text.Length - lastIndex)}");
            }

            return s.ToString();
        }

        public string GetCorrFormText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var matches = GetMatch(text);
            return GetCorrFormText(text, matches);
        }

        /// <summary>
        /// Returns the tokens as changed by GetCorrFormText; the rebuilt text itself is discarded.
        /// </summary>
        public List<MatchWordToken> GetCorrMatches(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<MatchWordToken>(0);
            }
            var matches = GetMatch(text);
            GetCorrFormText(text, matches);
            return matches;
        }

        public string GetCorrFormText(string text, List<MatchWordToken> matches)
        {
            StringBuilder s = new StringBuilder();
            int lastIndex = 0;
            foreach (var mathToken in matches)
            {
                if (!string.IsNullOrEmpty(mathToken?.Word))
                {
                    var startWord = string.Empty;

                    if (mathToken._StartIndex > 0 && mathToken._StartIndex > lastIndex)
                    {
                        var length = mathToken._StartIndex - lastIndex;                        
                        startWord = text.Substring(lastIndex, length);
                    }
                    // Non-word tokens keep their Original text and are never looked up.
                    if (mathToken.Type != MatchTokenType.Word)
                    {
                        s.Append($"{startWord}{mathToken.Original}");
                        lastIndex = mathToken._StartIndex + mathToken._Length;
                        continue;
                    }

                    // Correction is used only for words that do not start with an uppercase letter
                    // and are not classified as adjectives by stemming.
                    var notLower = !Char.IsUpper(mathToken.Original[0]);

                    var stemming = _stemming?.Stemming(mathToken.Word);
                    if (stemming?.Item2 == WordType.Adjective)
                    {
                        notLower = false;
                    }

                    // The lookup uses CorrectedWord rather than Word, and it never adds to the
                    // dictionary.
                    var correctorResult = Get(mathToken.CorrectedWord, useCorrection: notLower, add: false);
                    lastIndex = mathToken._StartIndex + mathToken._Length;

                    // All corrected candidates are joined with spaces, so one word may be replaced
                    // by several. An exact dictionary hit leaves CorrectedItems empty, so the
                    // original text is kept.
                    var v = String.Join(" ", correctorResult.CorrectedItems.Select(x => x));
                    if (string.IsNullOrEmpty(v))
                    {
                        s.Append($"{startWord}{mathToken.Original}");
                    }
                    else
                    {                        
                        mathToken.CorrectedWord = v;
                        mathToken.IsCorrectedWord = true;
                        s.Append($"{startWord}{v}");
                    }
                }
            }

            if (lastIndex < text.Length)
            {
                s.Append($"{text.Substring(lastIndex, text.Length - lastIndex)}");
            }
            return s.ToString();
        }


        public void AddNewWord(string value)
        {
            // Values shorter than two characters are ignored.
            if(value.Length < 2)
            {
                //Одна буква - не нужно добавлять
                return;
            }


            var lexises = new List<Lexis>();

            //Добавлем как новое слово и пробуем добавить в словарь слова:
            if (lexises.Count > 0)
            {
                // Each line of the additional file holds the word followed by the texts of its
                // lexises, separated by spaces.
                var s = value + " " + String.Join(" ", lexises.Select(x => x.Text));
                lock (_fileSync)
                {
                    File.AppendAllLines(_additionalFileName, new[] { s }, Encoding.UTF8);
                }
            }


            Add(lexises);
        }

        /// <summary>
        /// Returns null when no stemmer is configured.
        /// </summary>
        public List<Lexis> GenerateLexies(string value)
        {
            return _stemming?.Get(value);
        }
        public List<string> Get()
        {
            return Lexises.Keys.ToList();
        }
        public CorrectorWordDistance GetNearestWord(string word, List<string> correctorWords)
        {
            // The distance is measured from the stem (Item1) of the word; the stem is null when
            // there is no stemmer.
            var stemming = _stemming?.Stemming(word);
            var result = _corrector.GetNearestWord(stemming?.Item1, correctorWords);

            return result;
        }

        public List<string> GetMainForm(string lexis)
        {
            return GetMainForm(lexis, true);
        }
        public List<Lexis> Find(string word)
        {
            return Lexises.FindWord(word);
        }

        public List<string> GetMainForm(string lexis, bool correction, bool addIfNotExists)
        {
            var result = new List<string>(3);
            var lexesRes = Get(lexis, correction, addIfNotExists);
            var lexes = lexesRes.Items;

            // Each lexis adds the text of its main form, or its own text when it has no main form;
            // null entries are skipped.
            foreach (var lex in lexes)
            {
                if(lex == null)
                {
                    continue;
                }
                if(lex.Main == null)
                {
                    result.Add(lex.Text);
                }
                else
                {
                    result.Add(lex.Main.Text);
                }                               
            }

            return result;
        }
        public List<string> GetMainForm(string lexis, bool correction)
        {
            return GetMainForm(lexis, correction, false);
        }



        public List<Lexis> Get(string lexis)
        {
            return Get(lexis, false, false).Items;
        }
        public string GetString(string lexis)
        {
            // Plain dictionary lookup with no correction or stemming; an unknown word is returned
            // unchanged.
            if (this.Lexises.ContainsKey(lexis))
            {
                var lex = Lexises[lexis];
                return lex.Main?.Text ?? lex.Text;
            }
            return lexis;
        }

        public LexisResult GetLexis(string lexis)
        {
            return Get(lexis, useCorrection: false, @add: false);
        }

        /// <summary>
        /// Получить совпадение и сохранить/обновить в словаре при необходимости
        /// </summary>
        /// <param name="lexis">Текущее слово</param>
        /// <param name="useCorrection">Произоводить поиск совпадения через корректор</param>
        /// <param name="add">Добавить новое слово если его нет</param>        
        public LexisResult Get(string lexis, bool useCorrection, bool @add)
        {
            var result = new LexisResult
            {
                Items = new List<Lexis>(2),
                CorrectedItems = new List<string>()
            };

            // An exact hit returns a single entry, leaves IsCorrected false and skips every later
            // step, so useCorrection has no effect on known words.
            if (Lexises?.ContainsKey(lexis) == true)
            {
                result.Items = new List<Lexis> { Lexises[lexis] };

                return result;
            }

            // Adding skips both the corrector and stemming.
            if (@add)
            {
                AddNewWord(lexis);
                result.IsNew = true;
                result.Items = new List<Lexis> { Lexises[lexis] };
                return result;
            }

            if (useCorrection)
            {

                if (_corrector != null)
                {
                    // If the corrector already knows candidates for the word, they are returned at
                    // once, without Do and without stemming.
                    var exists = _corrector.GetExists(lexis);
                    if (exists.FastAny())
                    {
                        GetCorrent(result, exists);                        
                        return result;
                    }
                    var lex = _corrector.Do(lexis);
                    // After Do, control falls through to stemming only when none of the candidates
                    // was found in the dictionary.
                    GetCorrent(result, lex);
                }
            }
            // Of the stemmed forms, only the first is returned, but all of them are added to the
            // dictionary.
            if (_stemming != null && !result.Items.FastAny())
            {
                var addNewItems = _stemming?.Get(lexis);
                if (addNewItems.FastAny())
                {
                    result.Items.Add(addNewItems.FirstOrDefault());
                    Lexises?.AddRange(addNewItems);
                }
            }
            return result;
        }

        private bool GetCorrent(LexisResult result, List<string> lex)
        {
            if (_corrector == null)
            {
                return false;
            }
            // IsCorrected is set even when no candidate is in the dictionary, and the return value
            // reports whether the candidate list was non-empty, not whether anything matched.
            result.IsCorrected = true;
            //Если найдено совпадение через корректор, то используем его для поиска слова в словаре:
            foreach (var exists in lex)
            {
                // Candidates missing from the dictionary are skipped, so CorrectedItems can be
                // shorter than the candidate list.
                if (Lexises.ContainsKey(exists))
                {
                    var correctionedLex = Lexises[exists];
                    result.Items.Add(correctionedLex);
                    result.CorrectedItems.Add(exists);
                }
            }
            return lex.FastAny();
        }

        public void Add(List<Lexis> lexises)
        {
            Lexises.AddRange(lexises);
        }

        

        public void LoadFromFolder(string folder, Encoding encoding)
        {
            // This call is outside the try, so a missing folder throws before SetEndLoad is
            // reached.
            var files = Directory.GetFiles(folder, "*.terms", SearchOption.AllDirectories);
            try
            {
                foreach (var f in files)
                {
                    // When several files match this suffix, the last one enumerated wins.
                    if (f.EndsWith("additional.terms"))
                    {
                        _additionalFileName = f;
                    }
                    LoadFrom(f, encoding);
                }
            }
            finally
            {
                // Runs even when a file fails to load; the exception still propagates, which means
                // to the background task when the call comes from the constructor.
                Lexises.SetEndLoad();
            }
        }

        public void LoadFrom(string fileName, Encoding encoding)
        {
            _lexises.Load(fileName, false);
        }

        public LexisResult Get(string word, bool correction)
        {
            // Same lookup as the three-argument Get with add set to false.
            return Get(word, correction, false);
        }
    }
}
