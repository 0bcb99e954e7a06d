/*
 * Parses a word's morphological info into attribute groups and answers whether the word carries
 * given attribute types. Load splits the string on ';' into groups. Each token of a group is
 * passed to WordInfoExtension.Parse to fill that group's Types and is also kept in its Values. Is,
 * IsAny and IsAll then search across all groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Common.Entities
{
	public static class WordAttributeTypeConst
	{
		/// <summary>
		/// Seven attribute types bundled so they can be passed together to IsAny or IsAll.
		/// </summary>
		public static readonly WordAttributeType[] Padeg = new[] {WordAttributeType.PImenitive, WordAttributeType.PDative, WordAttributeType.PRoditelny, WordAttributeType.PTvorit, WordAttributeType.PVinitel, WordAttributeType.PPred, WordAttributeType.PZvat};
	}

	public sealed class WordInfo
	{
		private static Regex _replace = new Regex(@"\s+");

		public WordInfo()
		{
			Forms = new List<WordInfo>(25);
		}

		public void Load(string info)
		{
			// Empty segments are kept, so "a;;b" yields three groups with the middle one empty;
			// Load does not set Info.
			string[] atr = info.Split(';');

			Attributes = new List<WordAttribute>(atr.Length);

			foreach (string item in atr)
			{
				string[] attributes = this.GetAttributes(item);
				WordAttribute top = new WordAttribute();

				foreach (string data in attributes)
				{
					WordInfoExtension.Parse(data, top);

					top.Values.Add(data);
				}

				Attributes.Add(top);
			}
		}

		public List<string> GetAttributes()
		{
			if (string.IsNullOrWhiteSpace(this.Info))
			{
				return new List<string>();
			}
			// Works on Info, not on Load's input, and unlike the private overload does not split
			// on '('. Entries keep their surrounding spaces, so "x, y" gives "x" and " y".
			return this.Info.Split(new[] {",", "/", ":"}, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x))
			           .ToList();
		}

		private string[] GetAttributes(string info)
		{
			return info.Split(new[] {",", "/", ":", "("}, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Формы данного слова
		/// </summary>
		public List<WordInfo> Forms { get; set; }

		public List<WordAttribute> Attributes { get; set; }

		/// <summary>
		/// Приренадлежит ли слово к категории
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public bool Is(WordAttributeType type)
		{
			if (!Attributes.FastAny())
				return false;

			return Attributes.Any(x => x.Has(type));
		}

		/// <summary>
		/// Приренадлежит ли слово к категории
		/// </summary>
		/// <param name="types"></param>
		/// <returns></returns>
		public bool IsAny(IEnumerable<WordAttributeType> types)
		{
			if (!Attributes.FastAny())
				return false;

			return types.Any(type => Attributes.Any(x => x.Has(type)));
		}

		/// <summary>
		/// Приренадлежит ли слово ко всем категории
		/// </summary>
		/// <param name="types"></param>
		/// <returns></returns>
		public bool IsAll(IEnumerable<WordAttributeType> types)
		{
			if (!Attributes.FastAny())
				return false;

			// Each type may be found in a different group; an empty types sequence returns true
			// once Attributes is non-empty.
			return types.All(type => Attributes.Any(x => x.Has(type)));
		}

		public string Word { get; set; }
		public string Info { get; set; }

		public override string ToString()
		{
			return Word + " (" + Info + ")";
		}
	}
}
