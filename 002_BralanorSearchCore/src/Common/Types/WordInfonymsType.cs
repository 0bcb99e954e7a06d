namespace Bralanor.Search.Core.Common.Types
{
    using System;

    [Flags]
    public enum WordInfonymsType
    {
        /// <summary>
        /// Synonym is 1, and each later member takes the next integer.
        /// </summary>
        Synonym = 1,
        Antonym,
        Hyperonym,
        Hyponym,
        Holonym,
        Meronym,
        All = Hyperonym | Hyponym | Holonym | Meronym | Synonym
    }
}
