/*
 * Extends IWordInfoService with a lookup returning the list of forms for a word.
 */
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Impl
{
    public interface IWordPredictionService : IWordInfoService
    {
        List<string> GetWordsForms(string word);
    }
}
