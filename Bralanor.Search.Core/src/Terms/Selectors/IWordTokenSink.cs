/*
 * Receives each word token with its position, start index and length.
 */
namespace Bralanor.Search.Core.Terms.Selectors
{
    interface IWordTokenSink
    {
        void Add(string word, int position, int startIndex, int length);
    }
}
