/*
 * Turns index documents into write-ahead records, and records into buffered documents. ToRecord
 * copies the fields and stores dates as ticks. Prepare tokenizes each field into term ids,
 * registering new field names and terms as it goes.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class DocumentTokenizer
{
	private readonly IWordSelector _wordSelector;
	private readonly ITermRepository _termRepository;
	private readonly SegmentFieldRegistry _fields;

	public DocumentTokenizer(IWordSelector wordSelector, ITermRepository termRepository, SegmentFieldRegistry fields)
	{
		_wordSelector = wordSelector;
		_termRepository = termRepository;
		_fields = fields;
	}

	public BufferedDocument Prepare(WalRecord record)
	{
		var result = new BufferedDocument { ExternalId = record.Id, Published = record.Published, Timestamp = record.Timestamp };
		// A null field list counts as empty; fields with an empty name or value, or with no terms,
		// are left out and add nothing to Length.
		foreach (var field in record.Fields ?? new List<WalField>())
		{
			if (string.IsNullOrEmpty(field.Name) || string.IsNullOrEmpty(field.Value))
				continue;
			var terms = Tokenize(field.Value);
			if (terms.Length == 0)
				continue;
			result.Fields.Add(new BufferedField { FieldId = _fields.GetOrAdd(field.Name), TermIds = terms });
			result.Length += terms.Length;
		}
		return result;
	}

	public static WalRecord ToRecord(IndexDocument document)
	{
		var result = new WalRecord
		{
			Op = "I",
			Id = document.ExternalId,
			Published = document.Published.Ticks,
			Timestamp = document.Timestamp.Ticks,
			Fields = new List<WalField>()
		};
		foreach (var field in document.Fields ?? Array.Empty<IndexField>())
			result.Fields.Add(new WalField { Name = field.Name, Value = field.Value });
		return result;
	}

	private long[] Tokenize(string text)
	{
		// The fast selector streams words into the sink in the order it emits them; the capacity
		// guesses one term per seven characters, with a minimum of 16.
		if (_wordSelector is IndexWordSelectorFast fast)
		{
			var sink = new TermIdSink(_termRepository, Math.Max(16, text.Length / 7));
			fast.Tokenize(text, ref sink);
			return sink.ToArray();
		}

		// The general path sorts by position, then by term id on equal positions, so the ids
		// follow the order of the text.
		var words = _wordSelector.GetMatch(text);
		var pairs = new List<(int Position, long TermId)>(words.Count);
		foreach (var word in words)
			pairs.Add((word._Position, _termRepository.GetOrAdd(word.Word, true).Id));
		pairs.Sort();
		var result = new long[pairs.Count];
		for (var i = 0; i < result.Length; i++)
			result[i] = pairs[i].TermId;
		return result;
	}

	/// <summary>
	/// Though readonly, the struct holds a list reference, so Add calls made through ref still fill
	/// the shared list that ToArray copies.
	/// </summary>
	private readonly struct TermIdSink : IWordTokenSink
	{
		private readonly ITermRepository _termRepository;
		private readonly List<long> _ids;

		public TermIdSink(ITermRepository termRepository, int capacity)
		{
			_termRepository = termRepository;
			_ids = new List<long>(capacity);
		}

		public void Add(string word, int position, int startIndex, int length) => _ids.Add(_termRepository.GetOrAdd(word, true).Id);

		public long[] ToArray() => _ids.ToArray();
	}
}
