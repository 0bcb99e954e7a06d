/*
 * Returns related words for a word, synonyms unless another WordInfonymsType flag is given.
 */
namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Types;
    using System.Collections.Generic;

    public interface IWordInfonymsRepository
    {
        ICollection<string> Get(string word, WordInfonymsType type = WordInfonymsType.Synonym);
    }
}
