/*
 * Flags enum of word classes; Unknown is 1, so zero names no member.
 */
using System;

namespace Bralanor.Search.Core.Common.Entities
{
    [Flags]
    public enum WordType
    {
        Unknown = 1,
        Noun = 2,
        Verb = 4,
        Adjective = 8,
    }
}
