/*
 * Morphology contract that turns words and texts into lexis entries and main forms, exposing a
 * word selector and a word dictionary. Single-word methods such as Get, Find and GetMainForm sit
 * beside whole-text methods such as GetMatch, GetMainForms, GetMainFormText and GetCorrFormText.
 * Bool flags on the overloads select correction and whether unknown words are added. Data comes in
 * through LoadFrom, LoadFromFolder, Add and AddNewWord.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using Bralanor.Search.Core.Common.Entities;
    using Bralanor.Search.Core.Common.Entities.Correctors;
    using System.Collections.Generic;

    public interface IMorphology
    {
        IWordSelector WordSelector { get; }

        IWordDictionary Dictionary { get; }

        List<string> GetMainForm(string lexis);

        List<Lexis> Find(string word);

        List<string> GetMainForm(string lexis, bool correction);

        List<string> GetMainForm(string lexis, bool correction, bool addIfNotExists);

        List<Lexis> Get(string word);

        LexisResult Get(string word, bool correction);

        void Add(List<Lexis> lexises);

        void LoadFrom(string fileName, System.Text.Encoding encoding);
        void LoadFromFolder(string folder, System.Text.Encoding encoding);
        List<MatchWordToken> GetMatch(string text);
        List<WordMainFormFound> GetMainForms(string text, bool correction);
        List<WordMainFormFound> GetMainForms(string text, bool correction, bool addIfNotExists);
        string GetMainFormText(string text);

        void AddNewWord(string value);

        List<Lexis> GenerateLexies(string value);
        List<string> Get();

        CorrectorWordDistance GetNearestWord(string word, List<string> correctorWords);

        string GetCorrFormText(string text);

        /// <summary>
        /// Takes a precomputed match list alongside the text, for example the result of
        /// GetCorrMatches.
        /// </summary>
        string GetCorrFormText(string text, List<MatchWordToken> matches);

        string GetString(string lexis);

        List<MatchWordToken> GetCorrMatches(string text);

        LexisResult GetLexis(string lexis);
    }
}
