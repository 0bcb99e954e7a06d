/*
 * Phrase query subtype that passes its field and text to PhraseQuery unchanged.
 */
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Searcher.Entities
{
	public class ExPhraseQuery : PhraseQuery
	{
		public ExPhraseQuery(string field, string text) : base(field, text)
		{
		}
	}
}
