/*
 * Contract for reducing a word to a stem and expanding it into lexical entries.
 */
using Bralanor.Search.Core.Common.Entities;
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Interfaces
{
    public interface ISteamer
    {
        Tuple<string, WordType> Stemming(string value);
        List<Lexis> Get(string lexis);
    }
}
