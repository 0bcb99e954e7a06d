/*
 * Declares one comparison that takes a TextCompareRequest and returns a TextCompareResult.
 */
namespace Bralanor.Search.Core.Interfaces
{
    public interface ITextCompareService
    {
        TextCompareResult Compare(TextCompareRequest request);
    }
}
