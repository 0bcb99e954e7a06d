/*
 * Gives each field name a small integer ID, stores the name upper-cased and records whether
 * positions are kept for that field. GetOrAdd creates IDs under the lock. GetMask turns a name
 * into a one-bit mask. HasPositions and Fields read the field array without locking. The array is
 * replaced on every change rather than modified, so a reader holding an old reference still sees a
 * consistent list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Indexes.Segments
{
	public sealed class SegmentFieldInfo
	{
		public string Name { get; set; }

		public bool HasPositions { get; set; }
	}

	/// <summary>
	/// Field name to ID mapping of the index. New fields receive the next ID.
	/// ID 64 would not fit in the field mask of a postings record, 65 fields are
	/// rejected.
	/// </summary>
	internal sealed class SegmentFieldRegistry
	{
		private readonly HashSet<string> _positionFields;

		private readonly bool _allPositions;

		private readonly object _sync = new object();

		private readonly Dictionary<string, int> _ids = new Dictionary<string, int>(StringComparer.Ordinal);

		/// <summary>
		/// Each addition builds a new array and publishes it through this volatile field, so
		/// lock-free readers never see a half-updated array.
		/// </summary>
		private volatile SegmentFieldInfo[] _fields = Array.Empty<SegmentFieldInfo>();

		public SegmentFieldRegistry(IEnumerable<string> positionFields)
		{
			// Names are upper-cased here because GetOrAdd checks upper-cased keys against this
			// set, so the match ignores case.
			var names = (positionFields ?? Enumerable.Empty<string>()).Select(x => x.ToUpperInvariant()).ToList();
			_allPositions = names.Contains("*");
			_positionFields = new HashSet<string>(names, StringComparer.Ordinal);
		}

		public IReadOnlyList<SegmentFieldInfo> Fields => _fields;

		public void Load(IEnumerable<SegmentFieldInfo> fields)
		{
			lock (_sync)
			{
				// Loaded names are used as given, not upper-cased, and IDs equal list positions; a
				// repeated name keeps its last index.
				_ids.Clear();
				var list = fields.ToList();
				for (var i = 0; i < list.Count; i++)
					_ids[list[i].Name] = i;
				_fields = list.ToArray();
			}
		}

		public int GetOrAdd(string name)
		{
			var key = name.ToUpperInvariant();
			lock (_sync)
			{
				if (_ids.TryGetValue(key, out var id))
					return id;
				// With MaxFields at 64 the IDs run from 0 to 63, so the 65th distinct name throws
				// here before any state changes.
				if (_fields.Length >= SegmentFormat.MaxFields)
					throw new InvalidOperationException($"An index supports at most {SegmentFormat.MaxFields} fields, field '{name}' is rejected");
				id = _fields.Length;
				var field = new SegmentFieldInfo { Name = key, HasPositions = _allPositions || _positionFields.Contains(key) };
				_fields = _fields.Append(field).ToArray();
				_ids[key] = id;
				return id;
			}
		}

		/// <summary>
		/// An empty name or "*" matches all fields, unknown fields match nothing.
		/// </summary>
		public ulong GetMask(string name)
		{
			if (string.IsNullOrEmpty(name) || name == "*")
				return ulong.MaxValue;

			// Example: a field with ID 3 gives the mask 1UL << 3 = 8.
			lock (_sync)
				return _ids.TryGetValue(name.ToUpperInvariant(), out var id) ? 1UL << id : 0UL;
		}

		public bool HasPositions(int fieldId)
		{
			var fields = _fields;
			// An ID at or beyond the current array length reports no positions instead of
			// throwing.
			return fieldId < fields.Length && fields[fieldId].HasPositions;
		}
	}
}
