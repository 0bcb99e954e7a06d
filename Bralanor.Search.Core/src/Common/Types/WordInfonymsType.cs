namespace Bralanor.Search.Core.Common.Types
{
    using System;

    [Flags]
    public enum WordInfonymsType
    {
        /// <summary>
        /// Synonym is 1, and each later member takes the next power of two.
        /// </summary>
        Synonym = 1,
        Antonym = 2,
        Hyperonym = 4,
        Hyponym = 8,
        Holonym = 16,
        Meronym = 32,
        All = Hyperonym | Hyponym | Holonym | Meronym | Synonym
    }
}
