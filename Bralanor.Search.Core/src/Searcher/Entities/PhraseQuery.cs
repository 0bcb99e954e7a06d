/*
 * A phrase query matches a text against a field; "*" stands for any field. After its Backets have
 * been filled, ExtractTerms exposes them to the boolean layer as one container with one term-id
 * list per bucket. Freq is a plain stored value, and Clone copies field, text, buckets and
 * frequency.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Searcher.Entities
{
	public class PhraseQuery : Query
	{
		public string Field { get; set; }
		public string Text { get; }

		/// <summary>
		/// Remains null until assigned. ExtractTerms and Clone both treat null as empty.
		/// </summary>
		internal TermBacket[] Backets { get; set; }

		public PhraseQuery(string field, string text)
		{
			Field = field;
			Text = text;
		}

		/// <summary>
		/// Returns no containers when there are no buckets. Otherwise it returns a single container
		/// whose bucket order follows Backets.
		/// </summary>
		internal override IEnumerable<TermBacketContainer> ExtractTerms()
		{
			if (Backets == null || !Backets.FastAny())
			{
				return new List<TermBacketContainer>(0);
			}
			return new List<TermBacketContainer>
			{
				new TermBacketContainer
				{
					TermBacketIds = Backets.Select(x=>x.TermIds).ToArray()
				}
			};
		}

		public override long Freq { get; set; }

		public override string ToString()
		{
			// The wildcard field prints only the text, and a null text prints as empty.
			if (Field == "*")
			{
				return Text ?? "";
			}
			return Field + ":" + Text;
		}

		/// <summary>
		/// Null buckets become an empty array in the clone. Otherwise the elements are copied into
		/// a new array, so reassigning slots in one query's array does not touch the other.
		/// </summary>
		public override Query Clone()
		{
			return new PhraseQuery(Field, Text)
			{
				Backets = (Backets ?? new TermBacket[0]).ToList().ToArray(),
				Freq = Freq
			};
		}
	}
}
