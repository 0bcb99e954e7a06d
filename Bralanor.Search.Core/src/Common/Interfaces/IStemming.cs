/*
 * Stemming contract: Get yields lexis entries, and Stemming returns a string paired with its
 * WordType.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Bralanor.Search.Core.Common.Entities;

    public interface IStemming
    {
        List<Lexis> Get(string lexis);

        Tuple<string, WordType> Stemming(string value);
    }
}
