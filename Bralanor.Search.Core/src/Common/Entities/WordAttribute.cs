/*
 * Collects the attribute types and raw attribute strings parsed for one group of a word's info.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Common.Entities
{
	public sealed class WordAttribute
	{
		public WordAttribute()
		{
			Types = new List<WordAttributeType>(2);
			Values = new List<string>();
		}

		public List<WordAttributeType> Types { get; set; }
		public List<string> Values;

		/// <summary>
		/// Проверить наличие определенной категории
		/// </summary>
		/// <param name="type">Тип слова</param>
		/// <returns>true если категория найдена</returns>
		public bool Has(WordAttributeType type)
		{
			// An empty Types list returns false before the Any scan.
			if (!Types.FastAny())
				return false;

			return Types.Any(x => x == type);
		}

		public void Add(WordAttributeType item)
		{
			Types.Add(item);
		}
	}
}
