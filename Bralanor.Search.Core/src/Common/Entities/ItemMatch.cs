/*
 * Holds search match results. Each ItemMatch pairs a matched value with the items found for it,
 * and the result classes key such matches by string alongside a NotMatch slot. ObjectItemMatch and
 * ObjectItemMatchResult keep their data in internal fields that code in the same assembly fills,
 * and expose them through getter-only properties.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Repositories;
using Bralanor.Search.Core.Common.Repositories.Interfaces;

namespace Bralanor.Search.Core.Common.Entities
{
	public class ItemMatch<TValue, TItem>
	{
		public TValue Value;
		public List<TItem> Items;
		public TValue NotMatch;

		public ItemMatch(TValue value)
		{
			Value = value;
			// Starts empty, with capacity for one item.
			Items = new List<TItem>(1);
		}
	}

	public class ItemMatchResult<TValue, TItem>
	{
		public Dictionary<string, ItemMatch<TValue, TItem>> Value;
		public TValue NotMatch;
	}

	public sealed class WikiItemMatch<TValue> : ItemMatch<TValue, WikiItem>
	{
		public WikiItemMatch(TValue value) : base(value) { }
	}

	public sealed class WikiItemMatchResult<TValue>
	{
		public Dictionary<string, WikiItemMatch<TValue>> Value;
		public TValue NotMatch;
	}
	
	public sealed class ObjectItemMatch
	{
		internal List<FoundHighlightObject> _Found;
		internal HighlightObjectInfo _Object;

		public ObjectItemMatch(FoundHighlightObject value)
		{
			// The given object becomes the only element; _Object stays null until assembly code
			// sets it.
			_Found = new List<FoundHighlightObject>() {value};
		}

		public List<FoundHighlightObject> Found
		{
			get { return _Found; }
		}

		public HighlightObjectInfo Object
		{
			get { return _Object; }
		}
	}


	public sealed class ObjectItemMatchResult
	{
		internal Dictionary<string, ObjectItemMatch> _FoundObjects;
		internal List<Interfaces.MatchWordToken> _NotMatch;

		public Dictionary<string, ObjectItemMatch> FoundObjects
		{
			get { return _FoundObjects; }
		}

		public List<Interfaces.MatchWordToken> NotMatch
		{
			get { return _NotMatch; }
		}
	}
}
