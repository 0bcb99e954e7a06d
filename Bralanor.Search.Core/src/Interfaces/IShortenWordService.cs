/*
 * Declares finding shortened words in text and two string-replacing operations.
 */
namespace Bralanor.Search.Core.Interfaces
{
    public interface IShortenWordService
    {
        ShortWordResult Find(string text);
        string ReplaceWhiteSpace(string text);
        string Replace(string text);
    }
}
