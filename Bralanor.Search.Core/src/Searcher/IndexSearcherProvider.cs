/*
 * Runs queries and word lookups against an IDocumentIndex, using an IMorphology to expand words
 * into buckets of term ids and a SearchQueryContext on each query node to collect matching
 * documents. A query is first prepared (tree simplified, term ids filled and loaded, frequencies
 * set). The recursive Search(query, occur, index) then dispatches term, boolean, span and phrase
 * nodes, and each node writes its matches into its context through Add with an occur. Boolean
 * nodes run MUST clauses in ascending Freq order, so each narrows the next through MustDocuments,
 * then SHOULD clauses, then MUST_NOT exclusions; span and phrase nodes find candidate documents by
 * term ids and then check term positions in the fetched fields. Separately, Find, FindNew and
 * FindAll look up a word list without a query tree; the first two attach a distance to each
 * matching document and combine it with a distance passed in for the same document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Queries.Helpers;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Searcher
{
	using SearchScoreDictionary = Dictionary<long, FindTermResult>;

	/* Базовый поисковый класс */
	public sealed class IndexSearcherProvider
	{
		/// <summary>
		/// All lookups, term loading and frequency data go through this index, except in the Search
		/// overloads that receive an index argument.
		/// </summary>
		private readonly IDocumentIndex			_documentIndex;
		private readonly IMorphology			_morphology;
		/// <summary>
		/// Passed to every TimingLog; the two-argument constructor leaves it unassigned, and so do
		/// both Create factories.
		/// </summary>
		private readonly ILocalLogger			_localLogger;

		public IDocumentIndex					DocumentIndex => _documentIndex;

		public static IndexSearcherProvider Create()
		{
			// One selector instance is shared by the morphology and by the index that the other
			// Create overload builds.
			var wordSelector = new IndexWordSelector();
			return Create(new DefaultMorphology(wordSelector), wordSelector);
		}

		public static IndexSearcherProvider Create(IMorphology morphology, IWordSelector wordSelector = null)
		{
			// Without a selector, a fast selector is built over the morphology's Dictionary, so
			// the morphology is dereferenced here.
			wordSelector = wordSelector ?? new IndexWordSelectorFast(morphology.Dictionary);
			// The provider owns a new MemoryDocumentIndex and has no logger.
			return new IndexSearcherProvider(new MemoryDocumentIndex(morphology, wordSelector), morphology);
		}

		public IndexSearcherProvider(IDocumentIndex documentIndex, IMorphology morphology, ILocalLogger localLogger)
		{
			_documentIndex	= documentIndex;
			_morphology		= morphology;
			_localLogger	= localLogger;
		}

		public IndexSearcherProvider(IDocumentIndex documentIndex, IMorphology morphology)
		{
			_documentIndex	= documentIndex;
			_morphology		= morphology;
		}

		public List<IndexDocument> Get(DocumentRequest request)
		{
			return _documentIndex.Get(request);
		}

		public void DeleteDocuments(List<string> ids)
		{
			_documentIndex.Delete(ids);
		}

		public SearchMatchResult Search(string text, string query)
		{
			var q = SearchQueryParserHelper.Parse(query);
			return Search(text, q);
		}

		public SearchMatchResult Search(string text, Query query)
		{
			// The single text goes into a throwaway in-memory index with its own term repository,
			// so nothing reaches the provider's main index; only the morphology is shared.
			var memory	= new MemoryDocumentIndex(new MemoryTermRepository(), _morphology);
			var doc		= DocumentExtensions.Create(text, null);
			memory.Save(doc);
			var matched = Search(query, memory);

			// When nothing matches, the three-argument Search returns null and Terms stays null;
			// otherwise repeated term occurrences are removed with Distinct.
			return new SearchMatchResult()
			{
				Terms = matched?.Terms?.Distinct().ToList()
			};
		}

		public SearchMatchResult Search(Query query, IDocumentIndex memory, string field = "*")
		{
			// Prepares the query against the given index; unlike Search(Query, context) this
			// overload neither simplifies the tree nor calls LoadTerms.
			using (var timing = new TimingLog(_localLogger, "Fill search query", 1000))
			{
				IndexSearcherHelper.Fill(memory, _morphology, query);
				IndexSearcherHelper.FillFreq(memory, _morphology, query);
			}
			// A fresh context replaces any context on the root; the recursive search writes its
			// matches there, and they are read back through FoundDocuments.
			var sc = query.SearchQueryContext = SearchQueryContext.Create();
			Search(query, Occur.MUST, memory);

			var docs = sc.FoundDocuments;
			// With no found documents the method returns null rather than an empty result.
			if (docs.FastAny())
			{
				// Получение документов с учетом валидности найденных значений
				var fdocs = memory.Get(new DocumentRequest()
				{
					IsShort	= true,
					Ids		= docs.Select(x=> x.Key).ToList()
				});
				// Keyed by the internal _id, so found-document keys can index it directly.
				var d = new Dictionary<long, IndexDocument>(fdocs.Count);
				foreach(var doc in fdocs)
				{
					d[doc._id] = doc;
				}

				var ret = new SearchMatchResult
				{
					Docs = d,
					Terms = new List<IndexFieldTerm>()
				};
				foreach(var doc in docs)
				{
					foreach(var term in doc.Value.TermIds)
					{
						// Each matched term id is looked up in the requested field (default "*")
						// of its document, and the returned occurrences are collected; a null
						// lookup adds nothing, so Terms can repeat across documents.
						var ts = ret.Docs[doc.Key][field][term];
						if (ts != null)
						{
							ret.Terms.AddRange(ts);
						}
					}
				}
				return ret;
			}
			return null;
		}

		public SearchQueryContext Search(string query, SearchQueryContext context = null)
		{
			var q = SearchQueryParserHelper.Parse(query);
			return Search(q, context);
		}

		public SearchScoreDictionary FindNew(string field, List<string> words, SearchScoreDictionary docIds = null, int take = 200)
		{
			// take only sizes the dictionary; every scored document is returned.
			var retVal = new Dictionary<long, FindTermResult>(take + 1);
			var tids = new List<long>();
			var bks = new List<TermBacket>();
			foreach(var w in words)
			{
				// The morphology expands each word into a bucket of term ids; words with no known
				// terms are dropped, so bks can be shorter than words.
				var terms = IndexSearcherHelper.GetTerms(_documentIndex, _morphology, w);
				var tb = terms.Item2;
				if (tb.FastAny())
				{
					// The word's exact term, when the document matched it, doubles the bucket's
					// weight below.
					var ot = _documentIndex.GetTerm(w);
					var bk = new TermBacket
					{
						TermIds = tb,
						Terms = terms.Item1,
						OriginalTerm = ot
					};
					bks.Add(bk);
					tids.AddRange(tb);
				}
			}
			// Term data for all ids is loaded before the index is queried with them.
			DocumentIndex.LoadTerms(tids);
			// A non-empty docIds limits the search to those documents.
			var scoreDocs = docIds.FastAny() ? _documentIndex.Find(tids, docIds) : _documentIndex.Find(tids);
			if (scoreDocs == null) return retVal;
			// Documents are fetched in one call; a scored id with no fetched document is skipped
			// in the loop.
			var dd = _documentIndex.Get(scoreDocs.Keys.ToList())
									.Distinct()
									.ToDictionary(x => x.Id, x => x);

			// Полная длина искомой фразы
			float nw = (float)1 / (words.Count);
			// Documents are visited from most to fewest matched term ids.
			foreach(var sc in scoreDocs.OrderByDescending(x => x.Value.TermIds.Count))
			{
				var fs = sc.Value;
				if (fs?.TermIds == null) continue;
				if (!dd.ContainsKey(sc.Key)) continue;

				// Найден документ, проверяем его
				var doc			= dd[sc.Key];
				var indexField	= doc[field];
				if (indexField == null)
				{
					// A fetched document without the requested field aborts the whole call instead
					// of being skipped.
					throw new InvalidOperationException($"Not found {field} for documents {doc.ExternalId}");
				}

				// Пробежимся по всем документам и выявим метрику
				double sd	= 0,
						tsd = 0;

				// Непересеч. слов
				fs.Distance = 0;
				// wi counts buckets sharing at least one term id with the document.
				var wi = 0;
				foreach(var backet in bks)
				{
					// cidf is the bucket's idf times the word count; tsd adds twice that, which is
					// the most the bucket can add to sd, reached when its exact word matched.
					var cidf = CalcTfidf(backet.TermIds, indexField) / nw;
					tsd += cidf + cidf;
					var tt = cidf;
					if (backet != null)
					{
						if (backet.OriginalTerm?.Id != null)
						{
							if (fs.TermIds.Contains(backet.OriginalTerm.Id))
							{
								cidf += tt;
							}
						}
					}
					// Only buckets that intersect the document's term ids add to sd and wi.
					var i = backet.TermIds.Intersect(fs.TermIds).ToList().Count;
					if (i != 0)
					{
						sd += cidf;
						wi = wi + 1;
					}
				}
				// Worked: two words with bucket idf 0.5 each give cidf = 1 and tsd = 4; both
				// matched by exact form gives sd = 4 and l = 1, both matched only by variants
				// gives sd = 2 and l = 2, so a smaller l means a closer match.
				var l		= tsd / sd;
				// Because wi never exceeds words.Count, koef equals the fraction of words whose
				// bucket matched; one of two words gives 0.5 and doubles l.
				var koef	= 1 - ((double)Math.Abs(words.Count - wi) / words.Count);
				if (koef > 0)
				{
					l = l / koef;
				}
				
				// The share of the field's items not covered by matched words is added; a field of
				// 10 items with 2 matched words adds 0.8.
				koef	= (double)Math.Abs(indexField.Items.Count - wi) / indexField.Items.Count;
				if (koef > 0)
				{
					l = l + koef;
				}
				
				fs.Distance += l;

				retVal[sc.Key] = fs;
				// fs is already stored, so averaging updates the stored entry; a prior distance
				// for this document is combined by arithmetic mean.
				if (docIds.FastAny() && docIds.ContainsKey(sc.Key))
				{
					var curval = fs.Distance + docIds[sc.Key].Distance;
					if (curval == 0)
						fs.Distance = 0;
					else
						fs.Distance = curval / 2;
				}
			}
			return retVal;
		}

		public SearchScoreDictionary FindAll(string field, List<string> words, SearchScoreDictionary docIds = null)
		{
			// Matches are returned without scoring, each with its document attached.
			var retVal = new Dictionary<long, FindTermResult>(0);
			var tids = new List<long>(words.Count);
			foreach(var w in words)
			{
				// Words are expanded as in FindNew, but no buckets are kept.
				var terms = IndexSearcherHelper.GetTerms(_documentIndex, _morphology, w);
				var tb = terms.Item2;
				if (tb.FastAny())
				{
					var ot = _documentIndex.GetTerm(w);
					tids.AddRange(tb);
				}
			}
			DocumentIndex.LoadTerms(tids);
			var scoreDocs	= docIds.FastAny() ? _documentIndex.Find(tids, docIds) : _documentIndex.Find(tids);
			if (scoreDocs == null) return retVal;

			retVal = new Dictionary<long, FindTermResult>(scoreDocs.Count);
			foreach(var sc in scoreDocs)
			{
				var fr = sc.Value;
				if (fr?.TermIds == null) continue;
				var request	= new DocumentRequest
							{
								Ids				= new List<long> { sc.Key },
								IsShort			= true
							};
				// Each document is fetched in short form by a request of its own.
				var doc	= _documentIndex.Get(request).FirstOrDefault();
				if (doc == null) continue;
				// With a named field, documents lacking it are skipped; "*" keeps all of them.
				if (field != "*" && doc[field] == null) continue;

				fr.Document = doc;
				retVal[sc.Key] = fr;
			}

			return retVal;
		}

		public SearchScoreDictionary Find(string field, List<string> words, SearchScoreDictionary docIds = null, int take = 200)
		{
			// take is capped at 1000 and limits how many of the best-matched documents are scored
			// and returned.
			const int maxDocs = 1000;
			if (take > maxDocs)
			{
				take = maxDocs;
			}
			
			var retVal = new Dictionary<long, FindTermResult>(take + 1);
			var all = DocumentIndex.GetIndex();
	
			var tids = new List<long>();
			foreach(var w in words)
			{
				var terms = IndexSearcherHelper.GetTerms(_documentIndex, _morphology, w);
				var tb = terms.Item2;
				if (tb.FastAny())
				{
					tids.AddRange(tb);
				}
			}
			DocumentIndex.LoadTerms(tids);
			var scoreDocs	= docIds.FastAny() ? _documentIndex.Find(tids, docIds) : _documentIndex.Find(tids);
			// Candidates are ranked by matched term id count and only the first take are kept; a
			// null index result returns an empty dictionary.
			var sorted		= scoreDocs?.OrderByDescending(x => x.Value.TermIds.Count).Take(take).ToList();
			if (sorted == null) return retVal;

			// Расчет общей меры выявления
			double sd = 0;
			var gs = new Dictionary<long, double>();
			foreach(var g in tids.ToArray().GroupBy(x => x))
			{
				sd += (double)g.Count() / (tids.Count);
				gs[g.Key] = sd;
			}
			// The group shares sum to 1, so nw is the idf of the distinct query ids: for [5, 5, 7]
			// the shares are 2/3 + 1/3 and nw = GetIdf([5, 7]). With no ids nw is 0.
			double nw = CalcTfidf(tids, tids.Count);
	
			// Получим сначала нам подходящие документы
			foreach(var sc in sorted)
			{
				var fr			= sc.Value;
				// A document missing from the index is skipped, but a present document without the
				// field throws.
				var doc			= _documentIndex.Get(new List<long> { sc.Key }).FirstOrDefault();
				if (doc == null) continue;

				var indexField	= doc[field];
				if (indexField == null)
				{
					throw new InvalidOperationException($"Not found {field} for documents {doc.ExternalId}");
				}

				var ct = indexField.Terms.Select(x => x._termId).ToList();
				// docw is the idf over all term ids of the field; fr.Tfidf is the idf over the ids
				// this document matched.
				var docw	= CalcTfidf(ct, indexField);
				fr.Tfidf	= CalcTfidf(fr.TermIds, indexField);
				// The entry is stored first, and the same object gets its distance below.
				retVal[sc.Key] = sc.Value;

				// Считаем общую меру - word-distance
				double dst;
				if (fr.Tfidf > 0)
				{
					// The distance grows as the matched ids carry less idf than query and field
					// together, floored at 0.
					dst = Math.Max((nw + docw) / fr.Tfidf - 1, 0);

					// Worked: 3 words with 2 matched ids give koef = 2/3, which multiplies dst by
					// 1.5; variants can make matched ids outnumber the words, and a koef of 0 or
					// below leaves dst unchanged.
					var koef = 1 - ((double)Math.Abs(words.Count - fr.TermIds.Count) / words.Count);
					if (koef > 0)
					{
						dst = dst / koef;
					}
					
					fr.Distance = dst;
				}
				else
				{
					// Without positive idf the distance falls back to the number of matched ids.
					dst = fr.TermIds.Count;
					fr.Distance = dst;
				}
				if (docIds.FastAny() && docIds.ContainsKey(sc.Key))
				{
					// A prior distance is combined by geometric mean, so a prior 0 makes the
					// result 0.
					fr.Distance = Math.Sqrt(fr.Distance * docIds[sc.Key].Distance);
				}
			}

			return retVal;
		}

		private double CalcTfidf(List<long> termids, IndexField indexField)
		{
			// Only the index's idf over the given ids is returned; the field argument does not
			// enter the result.
			return _documentIndex.GetIdf(termids);
		}

		private double CalcTfidf(List<long> termids, int count)
		{
			// Multiplies the idf of the distinct ids by the sum of each id's share of count; when
			// count is the list's own length the shares sum to 1.
			var uterms = termids.Distinct().ToList();
			double all = _documentIndex.GetIdf(uterms);

			double ttf = termids
							.GroupBy(x => x)
							.Sum(x => (double)x.Count() / count);

			return ttf * all;
		}

		public IDictionary<long, FindTermResult> Find(string field, List<long> termids)
		{
			// A null list becomes empty, and an empty field becomes "*", the all-fields marker
			// used in this class.
			var tids	= termids ?? new List<long>(0);
			DocumentIndex.LoadTerms(tids);
			var fld		= string.IsNullOrEmpty(field) ? "*" : field;
			return _documentIndex.Find(fld, tids);
		}

		public SearchQueryContext Search(Query query, SearchQueryContext context = null)
		{
			// A caller-supplied context receives the results; otherwise a new one is created, and
			// the context is returned either way.
			context		= context ?? SearchQueryContext.Create();
			query.SearchQueryContext = context;
			using (var timing = new TimingLog(_localLogger, "Fill search query", 1000))
			{
				// Simplification gets the root only through its BooleanQuery view; for other root
				// types the cast yields null.
				var b = query as BooleanQuery;
				QueryTreeSimplifier.Simplify(b);
				// Fill returns the term ids the query needs, and they are loaded before FillFreq
				// and before the search reads the index.
				var tids = IndexSearcherHelper.Fill(_documentIndex, _morphology, query);
				_documentIndex.LoadTerms(tids);
				IndexSearcherHelper.FillFreq(_documentIndex, _morphology, query);
			}
			Search(query, Occur.MUST, _documentIndex);

			return context;
		}

		public void Fill(BooleanQuery bq)
		{
			// Same preparation as Search(Query, context) without running the query, leaving the
			// tree ready for Search(query, occur, index).
			QueryTreeSimplifier.Simplify(bq);
			var tids = IndexSearcherHelper.Fill(_documentIndex, _morphology, bq);
			_documentIndex.LoadTerms(tids);
			IndexSearcherHelper.FillFreq(_documentIndex, _morphology, bq);
		}

		/* Вариант расчета оценки по документу для нескольких терминов */
		public void Search(Query query, Occur occur, IDocumentIndex documentIndex)
		{
			// The flag is set before dispatch, so a node already marked is skipped and no node is
			// evaluated twice; query types other than the four below add nothing.
			if (query.IsProcessed)
				return;
			query.IsProcessed = true;

			// Если оператор один для поисковых термов
			if (query is TermQuery tq)
			{
				SearchByTermQuery(occur, documentIndex, tq);
			}
			// Если несколько поисковых термов с разными операциями
			else if (query is BooleanQuery bq)
			{
				SearchBoolean(documentIndex, bq);
			}
			else if (query is SpanQuery sq)
			{
				using (new TimingLog(_localLogger, "Span query"))
				{
					SearchSpan(occur, documentIndex, sq);
				}
			}
			else if (query is PhraseQuery pq)
			{
				using(new TimingLog(_localLogger, "Phraze query"))
				{
					SearchPhraze(occur, documentIndex, pq);
				}
			}
		}

		private void SearchByTermQuery(Occur occur, IDocumentIndex documentIndex, TermQuery tq)
		{
			var context	= tq.SearchQueryContext;
			using (new TimingLog(_localLogger, "Term query", 1000))
			{
				// A term with no known ids still reports null to the context, so its occur is
				// applied with no matches.
				if(tq.BacketIds.FastAny())
				{
					// Candidates come from this context's found set, else from its Prev context's,
					// else from the must set.
					var docs		= context.FoundDocuments ?? context?.Prev?.FoundDocuments ?? context?.MustDocuments;
					var found		= documentIndex.Find(tq.Field, tq.BacketIds, docs);
					context.Add(found, occur);
				}
				else
					context.Add(null, occur);
			}
		}

		private void SearchBoolean(IDocumentIndex documentIndex, BooleanQuery bq)
		{
			var context	= bq.SearchQueryContext;
			using (new TimingLog(_localLogger, "Boolquery", 1000))
			{
				// MUST clauses come back in ascending Freq order, so the lowest-frequency clause
				// narrows first.
				SplitClauses(
					bq.Clauses,
					out var should,
					out var must,
					out var mustNot);

				// All MUST clauses share this context; after each one its found set becomes
				// MustDocuments for the next, and an empty result ends the loop.
				for(int i = 0; i < must.Count; i++)
				{
					var cls = must[i];
					cls.Query.SearchQueryContext = context;
					Search(cls.Query, cls.Occur, documentIndex);
					if (!context.FoundDocuments.FastAny())
					{
						break;
					}
					context.MustDocuments = context.FoundDocuments;
				}
				// SHOULD clauses run only when there were no MUST clauses or the MUST clauses left
				// documents.
				if (should.Count > 0 && (must.Count == 0 || context.FoundDocuments.FastAny()))
				{
					// With existing matches, the union of SHOULD results is combined with them;
					// without any, each SHOULD result is added directly.
					if (context.FoundDocuments.FastAny())
					{
						SearchBooleanOr(documentIndex, context, should);
					}
					else
					{
						SearchBolleanOrNoPrev(documentIndex, context, should);
					}
				}

				// check NOT cond
				if (context.FoundDocuments.FastAny())
				{
					// Exclusions run only when something is left to exclude from; each clause is
					// searched as MUST in its own child context.
					for(int i = 0; i < mustNot.Count; i++)
					{
						var cls	= mustNot[i];
						cls.Query.SearchQueryContext = SearchQueryContext.Create(context);
						// The clause's own matches are found in its child context, then excluded here.
						Search(cls.Query, Occur.MUST, documentIndex);
						var ctx	= cls.Query.SearchQueryContext;
						if (ctx.FoundDocuments.FastAny())
						{
							context.Add(ctx.FoundDocuments, cls.Occur);
						}
					}
				}
			}
		}

		/// <summary>
		/// Below this number of clauses the slice is scanned sequentially instead of with Parallel.ForEach.
		/// </summary>
		internal static int ParallelClauseThreshold = 4;

		/// <summary>
		/// The shared result for empty slices; being an array, it keeps every slice other than the
		/// source list an array.
		/// </summary>
		private static readonly BooleanClause[] NoClauses = System.Array.Empty<BooleanClause>();

		/// <summary>
		/// Splits the clauses into per-occur slices in a single pass. When all clauses share one
		/// occur, the source collection itself is returned as that slice (for MUST only if it is
		/// already sorted by frequency); empty slices are the shared empty array.
		/// </summary>
		private static void SplitClauses(IList<BooleanClause> clauses,
						   out IReadOnlyList<BooleanClause> should,
						   out IReadOnlyList<BooleanClause> must,
						   out IReadOnlyList<BooleanClause> mustNot)
		{
			// Counts each occur in one pass; an Occur other than SHOULD, MUST or MUST_NOT is
			// counted nowhere and lands in no slice.
			var count = clauses.Count;
			var shouldCount = 0;
			var mustCount = 0;
			var notCount = 0;
			for (var i = 0; i < count; i++)
			{
				switch (clauses[i].Occur)
				{
					case Occur.SHOULD:
						shouldCount++;
						break;
					case Occur.MUST:
						mustCount++;
						break;
					case Occur.MUST_NOT:
						notCount++;
						break;
				}
			}

			// The source is reused only when it also implements IReadOnlyList, as List<T> and
			// arrays do; otherwise matching clauses are copied.
			var readOnly = clauses as IReadOnlyList<BooleanClause>;
			should = SelectClauses(clauses, readOnly, Occur.SHOULD, shouldCount);
			mustNot = SelectClauses(clauses, readOnly, Occur.MUST_NOT, notCount);

			if (mustCount == 0)
			{
				must = NoClauses;
			}
			else if (mustCount == count && readOnly != null && IsSortedByFreq(readOnly))
			{
				// The source is returned as is only when every clause is MUST and already sorted,
				// so sorting never reorders the query's own clause list.
				must = readOnly;
			}
			else
			{
				// Passing null for the read-only view forces a fresh array even when every clause
				// is MUST, which makes the cast valid and lets the sort work on a copy.
				var selected = (BooleanClause[])SelectClauses(clauses, null, Occur.MUST, mustCount);
				SortByFreq(selected);
				must = selected;
			}
		}

		private static IReadOnlyList<BooleanClause> SelectClauses(IList<BooleanClause> clauses,
							  IReadOnlyList<BooleanClause> readOnly,
							  Occur occur,
							  int selectedCount)
		{
			if (selectedCount == 0)
			{
				return NoClauses;
			}
			if (selectedCount == clauses.Count && readOnly != null)
			{
				return readOnly;
			}

			var selected = new BooleanClause[selectedCount];
			// Copies in source order and stops once selectedCount clauses are taken.
			for (int i = 0, j = 0; j < clauses.Count && i < selectedCount; j++)
			{
				var cls = clauses[j];
				if (cls.Occur == occur)
				{
					selected[i++] = cls;
				}
			}
			return selected;
		}

		private static bool IsSortedByFreq(IReadOnlyList<BooleanClause> clauses)
		{
			// True for non-decreasing Freq, including lists of zero or one clause.
			for (int i = 1; i < clauses.Count; i++)
			{
				if (clauses[i - 1].Query.Freq > clauses[i].Query.Freq)
				{
					return false;
				}
			}
			return true;
		}

		private static void SortByFreq(BooleanClause[] clauses)
		{
			// Insertion sort on Freq; the strict comparison keeps equal-Freq clauses in source
			// order, so [5, 2, 2] becomes [2, 2, 5] with the two 2s in their original order.
			for (int i = 1; i < clauses.Length; i++)
			{
				var cur = clauses[i];
				var freq = cur.Query.Freq;
				int j = i - 1;
				for (; j >= 0 && clauses[j].Query.Freq > freq; j--)
				{
					clauses[j + 1] = clauses[j];
				}
				clauses[j + 1] = cur;
			}
		}

		private static void ForEachClause(IReadOnlyList<BooleanClause> clauses, Action<BooleanClause> action)
		{
			// From ParallelClauseThreshold clauses on (4 by default), Parallel.ForEach runs the
			// action, possibly for several clauses at once, so anything it shares, such as the
			// context it adds to, is touched from several threads.
			if (clauses.Count < ParallelClauseThreshold)
			{
				for (int i = 0; i < clauses.Count; i++)
				{
					action(clauses[i]);
				}
			}
			else
			{
				Parallel.ForEach(clauses, action);
			}
		}

		/// <summary>
		/// Поиск, когда операция OR нету предыдущего результата
		/// </summary>
		/// <param name="documentIndex">Документ для поиска</param>
		/// <param name="booleanClauses">Термы и операции</param>
		private void SearchBolleanOrNoPrev(IDocumentIndex documentIndex, SearchQueryContext searchQueryContext, IReadOnlyList<BooleanClause> booleanClauses)
		{
			// An empty clause list adds nothing.
			if (booleanClauses == null || booleanClauses.Count == 0)
			{
				return;
			}

			ForEachClause(booleanClauses, cls =>
			{
				// Each clause query must already carry its own context, which receives the
				// parent's must set and highlight flag before the clause runs with its own occur.
				var sub		= cls.Query.SearchQueryContext;
				sub.MustDocuments								= searchQueryContext.MustDocuments;
				sub.ShowHighlight								= searchQueryContext.ShowHighlight;
				Search(cls.Query, cls.Occur, documentIndex);
				if(sub.FoundDocuments.FastAny())
				{
					searchQueryContext.Add(sub.FoundDocuments, cls.Occur);
				}
			});
		}

		/// <summary>
		/// Если поиск OR, то слагаемое добавляем к должному предыдущему результату
		/// </summary>
		/// <param name="searchQueryContext">Предыдущий результат и контекст</param>
		/// <param name="booleanClauses">Термы и операции</param>
		private void SearchBooleanOr(IDocumentIndex documentIndex,
							SearchQueryContext searchQueryContext,
							IReadOnlyList<BooleanClause> booleanClauses)
		{
			if (booleanClauses == null || booleanClauses.Count == 0)
			{
				return;
			}

			// scOr collects the union of the SHOULD results; each clause runs as MUST in a fresh
			// context built from the parent, replacing any context it had.
			var scOr		= SearchQueryContext.Create(searchQueryContext);
			ForEachClause(booleanClauses, cls =>
			{
				var sc		= new SearchQueryContext(searchQueryContext);
				cls.Query.SearchQueryContext = sc;
				Search(cls.Query, Occur.MUST, documentIndex);

				if (sc.FoundDocuments.FastAny())
				{
					scOr.Add(sc.FoundDocuments, cls.Occur);
				}
			});
			// The union enters the parent as MUST and combines with the documents already found,
			// as a MUST clause would.
			searchQueryContext.Add(scOr.FoundDocuments, Occur.MUST);
		}

		private static void SearchPhraze(Occur occur, IDocumentIndex documentIndex, PhraseQuery pq)
		{
			var context	= pq.SearchQueryContext;
			var field	= pq.Field;
			var backets = pq.Backets;

			// With several buckets, each bucket's frequency is computed so GetDocuments can
			// intersect starting from the lowest-frequency bucket.
			if(backets != null && backets.Length > 1)
			{
				foreach(var backet in backets)
				{
					backet.Freq = documentIndex.GetFreqOfTerms(backet.TermIds);
				}
			}

			//	Проверяем, что все термы есть	
			var found	= GetDocuments(field, documentIndex, backets, context.MustDocuments);

			// A single bucket needs no position check, so its hits are added directly; null or
			// empty buckets leave found null and nothing is added.
			if(backets != null && backets.Length == 1)
			{
				// so, multiterms not process as phraze with one element	
				context.Add(found, occur);
			}
			else if (found != null && found.Count > 0)
			{
				// Candidates are fetched in short form with the context's timestamp bounds.
				var docs		= documentIndex.Get(new DocumentRequest
												{
													ArrayIds		= found.Keys.ToArray(),
													IsShort			= true,
													TimeStampTo		= context.TimestampTo,
													TimeStampFrom	= context.TimestampFrom
												});
				// Slop 1 in order means each following bucket must sit at the next position.
				var pc		= new PhraseQueryContext
									{
										Slop			= 1,
										InDirection		= true,
										backets			= pq.Backets,
										field			= field,
										ShowHighlight	= pq.SearchQueryContext.ShowHighlight
									};
				var scoreDocs = SearchPh(pc, docs);
				context.Add(scoreDocs, occur);
			}
		}

		private void SearchSpan(Occur occur, IDocumentIndex documentIndex, SpanQuery sq)
		{
			var context                     = sq.SearchQueryContext;
			var contextLeft					= SearchQueryContext.Create(context);
			var contextRigth				= SearchQueryContext.Create(context);
			IDictionary<long, FindTermResult> rigthResult = null;
			IDictionary<long, FindTermResult> leftResult = null;
			IDictionary<long, FindTermResult> documents = null;
			// If either side has no terms the span returns without adding anything to the context,
			// unlike the empty-result case below.
			if((!sq.Left.ExtractTerms().Any() || !sq.Right.ExtractTerms().Any()))
			{
				return;
			}

			sq.Left.SearchQueryContext = contextLeft;
			sq.Right.SearchQueryContext = contextRigth;
			// The side with the lower Freq runs first; if it finds documents, they become the must
			// set of a context created from it, which restricts the search on the other side.
			if(sq.Left.Freq < sq.Right.Freq)
			{
				Search(sq.Left, Occur.MUST, documentIndex);
				if (contextLeft.FoundDocuments.FastAny())
				{
					contextLeft.MustDocuments = contextLeft.FoundDocuments;
					sq.Right.SearchQueryContext = contextRigth = SearchQueryContext.Create(contextLeft);
					Search(sq.Right, Occur.MUST, documentIndex);
					leftResult = contextLeft.FoundDocuments;
					rigthResult = contextRigth.FoundDocuments;
				}
			}
			else
			{
				Search(sq.Right, Occur.MUST, documentIndex);
				if (contextRigth.FoundDocuments.FastAny())
				{
					contextRigth.MustDocuments = contextRigth.FoundDocuments;
					sq.Left.SearchQueryContext = contextLeft = SearchQueryContext.Create(contextRigth);
					Search(sq.Left, Occur.MUST, documentIndex);
					leftResult = contextLeft.FoundDocuments;
					rigthResult = contextRigth.FoundDocuments;
				}
			}

			// An empty result on either side reports null to the context for this occur.
			if(!rigthResult.FastAny() || !leftResult.FastAny())
			{
				context.Add(null, occur);
				return;
			}

			// Only documents found on both sides are checked, so fetching the smaller side's ids
			// covers all of them.
			if (rigthResult.Count < leftResult.Count)
				documents = rigthResult;
			else
				documents = leftResult;

			// More GC, but need for multithread !
			var local = new SearchQueryContext(null);

			//	Теперь нужно определить надлежащие инпутинги
			if (documents.FastAny())
			{
				// For MUST the smaller of the two side results is added first without positions
				// checked. The proximity pass below adds its own result after it.
				if (occur == Occur.MUST)
					context.Add(documents, occur, false);
				var docs = documentIndex.Get(
								new DocumentRequest
								{
									ArrayIds = documents.Keys.ToArray(),
									IsShort = true,
									TimeStampTo = context.TimestampTo,
									TimeStampFrom = context.TimestampFrom
								});

				// Keyed by _id for lookups from the parallel loop; documents the request did not
				// return are skipped there.
				var dictDocs = new Dictionary<long, IndexDocument>(docs.Count);
				foreach (var d in docs)
				{
					dictDocs[d._id] = d;
				}

				//	Определяем, что слагаемые термы есть в одном документе
				Parallel.ForEach(leftResult, (l) =>
				{
					var docid = l.Key;
					if (rigthResult.ContainsKey(docid))
					{
						var resultRigth = rigthResult[docid];
						var resultLeft = leftResult[docid];
						var termsr = resultLeft.TermIds;
						var termsl = resultRigth.TermIds;

						// termsr holds the left side's ids and termsl the right side's, so
						// backetIds lists left then right, the order IsOnDistance enforces when
						// InOrder is set.
						var phraseContext = new PhraseQueryContext
						{
							Slop = sq.Distance,
							InDirection = sq.InOrder,
							Prev = resultRigth.FieldTerms,
							backetIds = new[] { termsr, termsl },
							ShowHighlight = context?.ShowHighlight ?? false,
							field = sq.Field,
							DocTerms = new Dictionary<long, FindTermResult>()
						};
						// ftr merges both sides' matched ids for the document and is the only
						// DocTerms entry the proximity check reads.
						var ftr = new FindTermResult
						{
							TermIds = new List<long>(),
							DocumentId = docid
						};
						ftr.DocumentId = docid;
						ftr.TermIds.AddRange(resultLeft.TermIds);
						ftr.TermIds.AddRange(resultRigth.TermIds);
						phraseContext.DocTerms.Add(docid, ftr);
						//	Тут произошла инициализация
						if (dictDocs.ContainsKey(docid))
						{
							var doc = new List<IndexDocument>(1) { dictDocs[docid] };
							// Парсим докумет и по маске и полю ищем поля 
							var scoreDocs = SearchSpan(phraseContext, doc);
							// Проверяем, что есть термы
							local.Add(scoreDocs, Occur.SHOULD);
						}
					}
				});
				// Span matches gathered across threads in local are added to the context with the
				// query's occur.
				context.Add(local.FoundDocuments, occur);
			}
		}

		private static IDictionary<long, FindTermResult> SearchSpan(PhraseQueryContext context, IEnumerable<IndexDocument> foundDocs)
		{
			var retVal = new Dictionary<long, FindTermResult>();
			var positions	= new List<PhraseFoundPosition>(0);
			foreach(var doc in foundDocs)
			{
				// One document can yield several fields for the name; the first field that matches
				// ends the scan of that document.
				var docs		= doc.GetFields(context.field);
				var tids		= context.backetIds;
				var docid		= doc.Id;
				foreach (var indexField in docs)
				{
					// Если не нашли - дальше
					if (indexField is null)
						continue;

					// Проверяем, что это один термин
					if (tids?.Length == 1)
					{
						if (SearchSpanSingleBacket(retVal, indexField, tids, docid))
							break;
					}
					else
					{
						// Проверяем дистанцию
						if (SearchSpanMultyTermBacket(context, retVal, indexField, tids, docid))
							break;
					}
				}
			}

			context.Positions = positions;
			return retVal;
		}

		private static bool SearchSpanMultyTermBacket(PhraseQueryContext context,
											IDictionary<long, FindTermResult> scoreDocs,
											IndexField indexField,
											List<long>[] backetIds,
											long docId)
		{
			// Проверим, что термы совпадают через первый бэкет
			var tindex		= 0;
			var doc = context.DocTerms[docId];

			// Chain starts are the first bucket's ids that this document matched; if none of them
			// occur in the field, the check fails.
			var tids		= backetIds[0].Intersect(doc.TermIds)
											.Distinct()
											.ToList();
			var terms		= indexField.Find(tids);
			if (!terms.FastAny())
			{
				return false;
			}
			tindex++;

			// ftr.TermIds is the tids list itself, so ids added to ftr below also change the tids
			// passed to indexField.Find.
			var ftr			= new FindTermResult
			{
				DocumentId	= docId,
				TermIds		= tids
			};

			// проверим каждый терм
			var fterms		= new List<IndexFieldTerm>(doc.TermIds.Count);
			bool showHigh	= context.ShowHighlight;
			for(; tindex < backetIds.Length; tindex++)
			{
				// Завершим, если нет терминов
				if (!terms.FastAny())
				{
					break;
				}

				// инициализируем новый массив, так как нужно выполнить полтыркивание
				var newterms = new List<IndexFieldTerm>();

				// Выбрали термы
				var doct = backetIds[tindex].Intersect(doc.TermIds).Select(x => x).ToList();

				// Добавим термы, их может не быть
				foreach(var item in doct)
				{
					if (!ftr.TermIds.Contains(item))
					{
						ftr.TermIds.Add(item);
					}
				}

				// idt holds the field occurrences of this bucket's matched ids.
				var idt = indexField.Find(doct, tids);
				foreach(var current in terms)
				{
					if (idt.FastAny())
					{
						foreach(var term in idt)
						{
							// A candidate is kept when it lies after the current occurrence within
							// Slop, or on either side when InDirection is false.
							if (IsOnDistance(term.Position, current.Position, context.Slop, context.InDirection))
							{
								// Теперь детерментируем, что его нету в настоящих
								var found = !context.Positions.Any();
								if (context.Positions.Any())
								{
									foreach (var pos in context.Positions)
									{
										if (IsOnDistance(current.Position, pos.Start, pos.Distance, false))
										{
											found = true;
											break;
										}
										if (IsOnDistance(current.Position, pos.End, pos.Distance, false))
										{
											found = true;
											break;
										}
										if (IsOnDistance(term.Position, pos.Start, pos.Distance, false))
										{
											found = true;
											break;
										}
										if (IsOnDistance(term.Position, pos.End, pos.Distance, false))
										{
											found = true;
											break;
										}
									}
								}
								if(found)
								{
									newterms.Add(term);
									if (showHigh)
									{
										fterms.Add(term);
										fterms.Add(current);
									}
								}
							}
						}
					}
				}

				// Accepted occurrences anchor the next bucket, so with three buckets each link
				// must lie within Slop of the one before it.
				terms = newterms;
			}

			// Ставим результат
			if (terms.Any())
			{
				if (showHigh)
				{
					ftr.FieldTerms = fterms;
				}
				// Dictionary.Add throws on a repeated key; the caller stops a document's field
				// scan after the first true, so each document is added at most once.
				scoreDocs.Add(docId, ftr);
				return true;
			}

			return false;
		}

		private static bool SearchSpanSingleBacket(IDictionary<long, FindTermResult> scoreDocs, IndexField indexField, List<long>[] backetIds, long docId)
		{
			bool found		= false;
			var first		= backetIds.FirstOrDefault();

			// фильтруем по термам
			var trms		= indexField.Find(first);
			// Any occurrence of the bucket's ids in the field matches, and the stored ids repeat
			// once per occurrence.
			if (trms?.Count > 0)
			{
				var sc		= new FindTermResult
							{
								DocumentId	= docId,
								TermIds		= trms.Select(x => x._termId).ToList()
							};
				found = true;
				scoreDocs.Add(docId, sc);
			}

			return found;
		}

		private static bool IsOnDistance(int end, int start, int slop, bool inDirection)
		{
			// Worked: end 7, start 5, slop 2 gives 2 and true; end 5, start 7 gives -2, false in
			// direction but 2 and true otherwise; equal positions give 0 and never match.
			var retVal = end - start;
			if(retVal < 0 && !inDirection)
			{
				retVal = Math.Abs(retVal);
			}
			return retVal > 0 && (retVal <= slop);
		}

		private static IDictionary<long, FindTermResult> SearchPh(PhraseQueryContext context, List<IndexDocument> foundDocs)
		{
			var retVal = new Dictionary<long, FindTermResult>();
			var positions	= new List<PhraseFoundPosition>();
			var backets		= context.backets;
			foreach(var doc in foundDocs)
			{
				var docs	= doc.GetFields(context.field);
				// Single-bucket phrases stop at the first matching field; multi-bucket phrases
				// scan every field and merge matches into one entry per document.
				foreach (var indf in docs)
				{
					// Если не нашли - дальше
					if (indf is null)
						continue;

					// Проверяем, что это один термин
					if (backets.Length == 1)
					{
						// Сразу отсеиваем
						if (SearchPhrazeSingleTermBacket(retVal, backets, doc, indf))
							break;
					}
					// Если их больше надо искать
					else
					{
						SearchPhrazeMultyTermBacket(context, retVal, positions, backets, doc, indf);
					}
				}
			}

			// Positions holds the spans of complete chains from every document and field.
			context.Positions = positions;
			return retVal;
		}

		private static bool SearchPhrazeMultyTermBacket(PhraseQueryContext context,
											IDictionary<long, FindTermResult> scoreDocs,
											List<PhraseFoundPosition> positions,
											TermBacket[] backetIds,
											IndexDocument document,
											IndexField indexField)
		{
			var found		= false;
			var fbacket		= backetIds[0];
			// Occurrences of the first bucket start the chains; none means no match in this field.
			var terms		= indexField.Find(fbacket.TermIds);
			if (!terms.FastAny())
			{
				return false;
			}
			var termIndex	= 1;

			// фильтруем по термам
			var tids			= terms.Select(x => x._termId).Distinct().ToList();
			// scores.TermIds is the same list as tids, so ids appended while walking chains,
			// including chains that do not complete, are part of the stored result.
			var scores			= new FindTermResult
			{
				DocumentId		= document.Id,
				TermIds			= tids, //First
			};
			var resultTerms = new List<IndexFieldTerm>(fbacket.TermIds.Count);
			var lastfound = new List<IndexFieldTerm>(fbacket.TermIds.Count);

			// проверяем все слагаемые
			var blen		= backetIds.Length;
			var indLen		= indexField.TermCount;
			foreach(var term in terms)
			{
				// Worked: with Slop 1, a start at _position 4 in a three-bucket phrase checks
				// positions 5 and 6 against buckets 1 and 2, stopping at the first mismatch or at
				// the field's TermCount.
				var newpos = term._position + context.Slop;
				lastfound.Clear();
				lastfound.Add(term);
				termIndex = 1;
				for(; termIndex < blen && indLen > newpos; newpos++, termIndex++)
				{
					var tidLast		= indexField.TermIdAt(newpos);
					var curBacket	= backetIds[termIndex];
					if (!curBacket.TermIds.Contains(tidLast))
					{
						break;
					}
					var newterm	= indexField.TermAt(newpos);
					if (!lastfound.Contains(newterm))
					{
						lastfound.Add(newterm);
					}
					if (!tids.Contains(tidLast))
					{
						tids.Add(tidLast);
					}
				}
				
				// Если цепочка нашлась - пишем
				if (lastfound.Count == blen)
				{
					positions.Add(new PhraseFoundPosition
									{
										Distance		= 1,
										Start			= term.Position,
										End				= lastfound.Last().Position,
									});
					resultTerms.AddRange(lastfound);
				}
			}

			// Если найдены - записываем результат
			if (context.ShowHighlight)
			{
				// Highlight terms are attached before the check, but the entry is stored or merged
				// only when a chain completed; a merge adds only ids to the existing entry.
				scores.FieldTerms = resultTerms;
			}
			if(resultTerms.Any())
			{
				if (scoreDocs.ContainsKey(document.Id))
				{
					var exist = scoreDocs[document.Id];
					exist.TermIds.AddRange(scores.TermIds);
					exist.TermIds = exist.TermIds.Distinct().ToList();
				}
				else
				{
					scoreDocs.Add(document.Id, scores);
				}
				found		= true;
			}

			return found;
		}

		private static bool SearchPhrazeSingleTermBacket(IDictionary<long, FindTermResult> scoreDocs, TermBacket[] backetIds, IndexDocument document, IndexField indexField)
		{
			bool found		= false;
			var firstBacket	= backetIds.FirstOrDefault();

			// фильтруем по термам
			var ftrms		= indexField.Find(firstBacket.TermIds);
			if (ftrms?.Count > 0)
			{
				// Merges into the entry from another field of the same document, keeping ids
				// distinct; otherwise stores one id per occurrence found.
				if (scoreDocs.ContainsKey(document.Id))
				{
					var exist = scoreDocs[document.Id];
					exist.TermIds.AddRange(ftrms.Select(x=> x._termId));
					exist.TermIds = exist.TermIds.Distinct().ToList();
				}
				else
				{
					var sc		= new FindTermResult
								{
									DocumentId	= document.Id,
									TermIds		= ftrms.Select(x=> x._termId).ToList()
								};
					scoreDocs.Add(document.Id, sc);
				}
				found = true;
			}
			return found;
		}

		private static IDictionary<long, FindTermResult> GetDocuments(string field, IDocumentIndex documentIndex, TermBacket[] backets, IDictionary<long, FindTermResult> docIds = null)
		{
			// No buckets yields null.
			if (!backets.FastAny())
			{
				return null;
			}
			var docs = docIds;

			// Больше попадений - условия можно не расширять
			if(backets.Length == 1)
			{
				// A single bucket takes one index lookup, restricted to docIds when they are
				// given.
				if (docs != null)
				{
					return documentIndex.Find(field, backets[0].TermIds, docs);
				}
				return documentIndex.Find(field, backets[0].TermIds);
			}

			// Если несколько - можно искать по пересечению
			var groups	= backets
							.OrderBy(x => x.Freq)
							.ToArray();

			// Buckets are intersected from the lowest Freq. Without docIds, the first step pairs
			// the lowest-frequency bucket with the next through FindGroup, starting at index 1;
			// every later step, or every step when docIds is given, restricts Find to the
			// documents found so far.
			for(int i = (docs == null) ? 1 : 0; i < groups.Length; i++)
			{
				IDictionary<long, FindTermResult> d;
				var indTerms = groups[i].TermIds;
				if (docs == null)
				{
					d = documentIndex.FindGroup(field, groups[0].TermIds, indTerms);
				}
				else
				{
					d = documentIndex.Find(field, indTerms, docs);
				}

				// Если не нашли всех - выходим.
				if (!d.FastAny())
				{
					// An empty step ends the loop and the last non-empty set is returned, which is
					// docIds, or null when the first step finds nothing; SearchPhraze then checks
					// positions on whatever comes back.
					break;
				}
				docs = d;
			}
			return docs;
		}
	}
}
