/*
 * Returns the matched word tokens found in a text.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using System.Collections.Generic;

    public interface IWordSelector
    {
        List<MatchWordToken> GetMatch(string text);
    }

}
