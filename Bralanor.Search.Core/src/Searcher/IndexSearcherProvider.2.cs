/*
 * Runs searches over an IDocumentIndex in two ways. Query objects are first filled with term ids
 * and frequencies through IndexSearcherHelper; Search(Query, Occur, IDocumentIndex) then walks the
 * query tree and sends term, boolean, span and phrase nodes to their handlers. Each handler writes
 * its matches into the SearchQueryContext attached to its query, and later steps read
 * FoundDocuments and MustDocuments from that context to narrow their own lookups. The Find methods
 * instead take a field and plain words, expand each word to term ids through the morphology, fetch
 * the matching documents and give each one an idf-based Distance. Phrase and span checks load the
 * candidate documents and compare stored term positions, and boolean SHOULD clauses and span
 * candidates run under Parallel.ForEach.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities.Terms;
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
    /// <summary>
    /// Holds the index that Get, DeleteDocuments, the Find methods and Search(Query,
    /// SearchQueryContext) work on, the morphology that expands words into term ids, and an
    /// optional logger used for timing.
    /// </summary>
    public sealed class IndexSearcherProvider
    {
        private readonly IDocumentIndex _documentIndex;
        private readonly IMorphology _morphology;
        /// <summary>
        /// Stays null when the two-argument constructor is used, and is handed to every TimingLog
        /// as it is.
        /// </summary>
        private readonly ILocalLogger _localLogger;

        public IDocumentIndex DocumentIndex => _documentIndex;

        public static IndexSearcherProvider Create()
        {
            // One IndexWordSelector instance goes to both the morphology and the in-memory index,
            // so both work with the same selector object.
            var wordSelector = new IndexWordSelector();
            return Create(new DefaultMorphology(wordSelector), wordSelector);
        }

        public static IndexSearcherProvider Create(IMorphology morphology, IWordSelector wordSelector = null)
        {
            // A missing selector is replaced by a new IndexWordSelector, which need not be the one
            // the given morphology holds. The provider is built without a logger.
            wordSelector = wordSelector ?? new IndexWordSelector();
            return new IndexSearcherProvider(new MemoryDocumentIndex(morphology, wordSelector), morphology);
        }

        public IndexSearcherProvider(IDocumentIndex documentIndex, IMorphology morphology, ILocalLogger localLogger)
        {
            _documentIndex = documentIndex;
            _morphology = morphology;
            _localLogger = localLogger;
        }

        /// <summary>
        /// Leaves _localLogger null.
        /// </summary>
        public IndexSearcherProvider(IDocumentIndex documentIndex, IMorphology morphology)
        {
            _documentIndex = documentIndex;
            _morphology = morphology;
        }

        public List<IndexDocument> Get(DocumentRequest request)
        {
            // Passes the request straight to the held index.
            return _documentIndex.Get(request);
        }

        public void DeleteDocuments(List<string> ids)
        {
            _documentIndex.Delete(ids);
        }

        public SearchMatchResult Search(string text, string query)
        {
            // Parses the query text and runs it against a throwaway index that holds only the
            // given text.
            var queryObj = SearchQueryParserHelper.Parse(query);
            return Search(text, queryObj);
        }

        /// <summary>
        /// Indexes the single text in a fresh MemoryDocumentIndex with its own
        /// MemoryTermRepository, so the held index is neither read nor changed. It then returns the
        /// distinct matched term occurrences.
        /// </summary>
        public SearchMatchResult Search(string text, Query query)
        {

            var memory = new MemoryDocumentIndex(new MemoryTermRepository(), _morphology);
            // The Create extension turns the text into the only document of this temporary index.
            var doc = text.Create();

            memory.Save(doc);

            var result = Search(query, memory);

            // result is null when nothing matched, so Terms is then null rather than an empty
            // list.
            return new SearchMatchResult()
            {
                Terms = result?.Terms?.Distinct().ToList()
            };
        }

        /// <summary>
        /// Fills the query for the given index and runs it as a MUST search in a fresh context. It
        /// returns the found short documents keyed by _id together with the term occurrences
        /// matched in the named field, or null when nothing is found.
        /// </summary>
        public SearchMatchResult Search(Query query, IDocumentIndex memory, string field = "*")
        {
            using (var log = new TimingLog(_localLogger, "Fill search query"))
            {
                // Fill resolves the query's terms against this index and FillFreq then sets their
                // frequencies. No LoadTerms call runs between them here, unlike Search(Query,
                // SearchQueryContext).
                IndexSearcherHelper.Fill(memory, _morphology, query);
                IndexSearcherHelper.FillFreq(memory, _morphology, query);
            };

            // The new context is attached to the query root, and the recursive search stores its
            // matches there.
            var searchQueryContext = query.SearchQueryContext = SearchQueryContext.Create();
            SearchMatchResult result;

            // A Query already marked IsProcessed returns at once. Passing an object that was
            // searched before therefore leaves found empty, and this method returns null.
            Search(query, Occur.MUST, memory);

            // Keys are document ids, and each value lists the term ids that matched in that
            // document.
            var found = searchQueryContext.FoundDocuments;



            if (found.FastAny())
            {
                // Loads all found documents in short form in one request by id.
                var foundDocs = memory.Get(new DocumentRequest()
                {
                    IsShort = true,
                    Ids = found.Select(x => x.Key).ToList()
                });
                // Keyed by _id so that each found key can index straight into Docs.
                var dict = new Dictionary<long, IndexDocument>(foundDocs.Count);
                foreach (var foundDoc in foundDocs)
                {
                    dict[foundDoc._id] = foundDoc;
                }

                result = new SearchMatchResult
                {
                    Docs = dict,
                    Terms = new List<IndexFieldTerm>()
                };

                // Occurrences from all found documents are appended one after another, and repeats
                // are kept.
                foreach (var f in found)
                {
                    foreach (var termIds in f.Value.TermIds)
                    {
                        // Looks up the named field (default "*") in the document, then the
                        // occurrences of one matched term id; a null result is skipped.
                        var terms = result.Docs[f.Key][field][termIds];
                        if (terms != null)
                            result.Terms.AddRange(terms);
                    }


                }
            }
            else
            {
                result = null;
            }

            return result;
        }


        /// <summary>
        /// The context argument is not used: the parsed query is run with null, so Search(Query,
        /// SearchQueryContext) creates and returns a new context.
        /// </summary>
        public SearchQueryContext Search(string query, SearchQueryContext context = null)
        {
            var queryObj = SearchQueryParserHelper.Parse(query);
            return Search(queryObj, null);
        }

        /// <summary>
        /// Group search. For search of big texts
        /// </summary>
        public Dictionary<long, FindTermResult> FindNew(string field, List<string> words, Dictionary<long, FindTermResult> docIds = null, int take = 200)
        {
            // take only sets the capacity here; it does not limit how many documents are scored.
            var dict = new Dictionary<long, FindTermResult>(take + 1);




            // Each word that yields term ids becomes one bucket. Words with no ids get no bucket
            // but still count in words.Count below, which lowers the score ratio for partial
            // matches.
            var allTermIds = new List<long>();
            var termBackets = new List<TermBacket>();

            foreach (var word in words)
            {
                // Item2 supplies the ids kept in the bucket and in allTermIds, and Item1 the terms
                // stored with them.
                var terms = IndexSearcherHelper.GetTerms(_documentIndex, _morphology, word);
                var termIds = terms.Item2;
                if (termIds.FastAny())
                {

                    // The index term for the word exactly as given; it doubles a bucket's weight
                    // below when a document holds this form.
                    var originalTerm = _documentIndex.GetTerm(word);
                    var backet = new TermBacket
                    {
                        TermIds = termIds,
                        Terms = terms.Item1,
                        OriginalTerm = originalTerm
                    };
                    termBackets.Add(backet);
                    allTermIds.AddRange(termIds);
                }
            }


            // All gathered ids are loaded into the index in one call before the document lookup.
            DocumentIndex.LoadTerms(allTermIds);


            // With a non-empty docIds the lookup is restricted to those documents, so a call can
            // narrow and re-score the result of an earlier one.
            var foundDocs = docIds.FastAny()
                ? _documentIndex.Find(allTermIds, docIds)
                : _documentIndex.Find(allTermIds);

            // When Find returns null, the result is an empty dictionary.
            if (foundDocs == null)
            {
                return dict;
            }

            // Documents are keyed by Id; found ids with no loaded document are skipped in the
            // loop.
            var documents = _documentIndex.Get(foundDocs.Keys.ToList())
                .Distinct()
                .ToDictionary(x => x.Id);

            // unitTermForm is 1/words.Count, so dividing by it multiplies an idf by the word
            // count: with 4 words, an idf of 0.5 becomes 2.
            var unitTermForm = 1f / words.Count;

            // Each document's score depends only on its own matches and its docIds entry.
            foreach (var c in foundDocs.OrderByDescending(x => x.Value.TermIds.Count))
            {
                var finddoc = c.Value;

                // Results without ids, or whose document did not load, are left out of the
                // returned dictionary.
                if (finddoc?.TermIds == null || !documents.ContainsKey(c.Key))
                {
                    continue;
                }

                var doc = documents[c.Key];
                var field2 = doc[field];

                // A found document that lacks the requested field stops the whole call with
                // InvalidOperationException.
                if (field2 == null)
                    throw new InvalidOperationException("Not found " + field + " for documents " + doc.ExternalId);

                // dist sums the weights of the buckets the document matches, and distMax holds
                // twice the weight of every bucket. A full match on the exact forms gives
                // distMax/dist = 1, and a full match through other forms only gives 2.
                double dist = 0;
                double distMax = 0;
                finddoc.Distance = 0;
                var counter = 0;
                foreach (var termBacket in termBackets)
                {
                    // The weight is the bucket's idf times the word count; CalcTfidf ignores
                    // field2.
                    var tfidfMy = (CalcTfidf(termBacket.TermIds, field2)) / unitTermForm;
                    distMax += tfidfMy + tfidfMy;

                    var tfidfMy2 = tfidfMy;
                    // Holding the exact original term doubles this bucket's weight, bringing it up
                    // to its full share of distMax.
                    if (termBacket?.OriginalTerm?.Id != null && finddoc.TermIds.Contains(termBacket.OriginalTerm.Id))
                    {
                        tfidfMy += tfidfMy2;
                    }


                    // A bucket with no matched id adds to distMax only, which raises the final
                    // ratio.
                    if (termBacket.TermIds.Intersect(finddoc.TermIds).ToList().Count == 0)
                        continue;

                    dist += tfidfMy;
                    counter++;
                }

                // If no bucket matched, dist is 0 and the double division gives infinity, or NaN
                // when distMax is also 0.
                var tfidf = distMax / dist;

                // bonus for words

                var offset = 1 - (double)Math.Abs(words.Count - counter) / words.Count;
                // offset equals counter/words.Count, because counter never exceeds the bucket
                // count. With 2 of 4 words matched, offset is 0.5 and tfidf doubles.
                if (offset > 0)
                {
                    tfidf /= offset;
                }


                // bonus for document terms
                offset = (double)Math.Abs(field2.Items.Count - counter) / field2.Items.Count;
                // offset is the share of field items not covered by the matched bucket count. For
                // example, 2 matches in a field of 10 items add 0.8, so longer fields add more.
                if (offset > 0)
                {
                    tfidf += offset;
                }


                // Distance was reset to 0 above, so it now equals tfidf.
                finddoc.Distance += tfidf;


                dict[c.Key] = finddoc;

                // For a document that is also in docIds, the score becomes the mean with the
                // earlier Distance: 3 and 1 give 2, and a zero sum stays 0.
                if (docIds.FastAny() && docIds.ContainsKey(c.Key))
                {
                    var sum = finddoc.Distance + docIds[c.Key].Distance;
                    if (sum == 0)
                    {
                        finddoc.Distance = 0;

                    }
                    else
                    {
                        finddoc.Distance = sum / 2;
                    }

                }
            }

            return dict;
        }
        /// <summary>
        /// Group search. For search of big texts
        /// </summary>
        public Dictionary<long, FindTermResult> FindAll(string field, List<string> words, Dictionary<long, FindTermResult> docIds = null)
        {
            // Stays empty when Find returns null.
            var dictReturn = new Dictionary<long, FindTermResult>(0);

            // The capacity is only a hint, since each word may add several ids.
            var allTermIds = new List<long>(words.Count);

            foreach (var word in words)
            {
                var terms = IndexSearcherHelper.GetTerms(_documentIndex, _morphology, word);
                var termIds = terms.Item2;
                if (termIds.FastAny())
                {
                    var originalTerm = _documentIndex.GetTerm(word);

                    allTermIds.AddRange(termIds);
                }
            }

            DocumentIndex.LoadTerms(allTermIds);


            // Restricted to docIds when they are given, as in FindNew.
            var foundDocs = docIds.FastAny()
                    ? _documentIndex.Find(allTermIds, docIds)
                    : _documentIndex.Find(allTermIds);

            if (foundDocs == null)
            {
                return dictReturn;
            }

            var termDoc = foundDocs;
            dictReturn = new Dictionary<long, FindTermResult>(termDoc.Count);

            // No scoring happens here. Each found document is loaded in short form, one request at
            // a time, and attached to its result.
            foreach (var c in termDoc)
            {
                var finddoc = c.Value;

                if (finddoc?.TermIds == null)
                {
                    continue;
                }

                var request = new DocumentRequest()
                {
                    Ids = new List<long>() { c.Key },
                    IsShort = true
                };

                var doc = _documentIndex.Get(request)
                    .FirstOrDefault();
                // Ids whose document cannot be loaded are left out.
                if (doc != null)
                {
                    // "*" accepts a document without checking any field. Any other name requires
                    // that field to exist, otherwise the document is dropped without error, unlike
                    // FindNew and Find, which throw.
                    if (field != "*" && doc[field] == null)
                        continue;

                    finddoc.Document = doc;
                    dictReturn[c.Key] = finddoc;
                }

            }

            return dictReturn;
        }
        /// <summary>
        /// Group search. For search of big texts
        /// </summary>
        public Dictionary<long, FindTermResult> Find(string field, List<string> words, Dictionary<long, FindTermResult> docIds = null, int take = 200)
        {
            // take is capped at 1000 before it sizes the dictionary and limits the scored
            // documents.
            if (take > 1000)
            {
                take = 1000;
            }
            var dict = new Dictionary<long, FindTermResult>(take + 1);

            var ids = this.DocumentIndex.GetIndex();

            var allTermIds = new List<long>();

            foreach (var word in words)
            {
                var terms = IndexSearcherHelper.GetTerms(_documentIndex, _morphology, word);
                var termIds = terms.Item2;
                if (termIds.FastAny())
                {
                    allTermIds.AddRange(termIds);
                }
            }

            DocumentIndex.LoadTerms(allTermIds);

            var foundDocs = docIds.FastAny()
                    ? _documentIndex.Find(allTermIds, docIds)
                    : _documentIndex.Find(allTermIds);

            // Only the take documents with the most matched term ids are scored; the rest are not
            // returned at all. A null Find result gives an empty dictionary.
            var termDoc = foundDocs?.OrderByDescending(x => x.Value.TermIds.Count).Take(take).ToList();

            if (termDoc == null)
            {
                return dict;
            }

            double allTermInDocs = 0;
            var freqInOrg = new Dictionary<long, double>();

            foreach (var g in allTermIds.GroupBy(x => x).ToArray())
            {
                allTermInDocs += (double)g.Count() / allTermIds.Count;
                freqInOrg[g.Key] = allTermInDocs;
            }




            // Each id group adds count/total, and over all groups these sum to 1, so maxFreq
            // equals the idf of the distinct query ids.
            var maxFreq = CalcTfidf(allTermIds, allTermIds.Count);
            foreach (var c in termDoc)
            {
                var finddoc = c.Value;

                // Documents are loaded one id per request; ids that load nothing are left out of
                // dict.
                var docs = _documentIndex.Get(new List<long>() { c.Key })
                    .FirstOrDefault();
                if (docs != null)
                {
                    var field2 = docs[field];

                    if (field2 == null)
                        throw new InvalidOperationException("Not found " + field + " for documents " + docs.ExternalId);


                    var terms = finddoc.TermIds;
                    // The idf of every term id stored in the field, repeats included; CalcTfidf
                    // passes the list to GetIdf as it is.
                    var smallAllfreq = CalcTfidf(field2.Terms.Select(x => x._termId).ToList(), field2);

                    // The idf of the ids this document matched, stored in Tfidf before Distance is
                    // derived from it.
                    var currentMaxFreq = CalcTfidf(terms, field2);
                    finddoc.Tfidf = currentMaxFreq;
                    // Added before scoring, so a document with currentMaxFreq 0 is still returned,
                    // with Distance set to its matched id count.
                    dict[c.Key] = c.Value;

                    if (currentMaxFreq > 0)
                    {
                        // The ratio of query-plus-field idf to matched idf, less 1 and floored at
                        // 0. With maxFreq 2, field 4 and matched 3, (2+4)/3 - 1 gives 1.
                        var tfidf = Math.Max(((maxFreq + smallAllfreq) / currentMaxFreq) - 1, 0);
                        // terms.Count counts matched term ids, which can exceed words.Count when
                        // several forms of one word match. With 3 words and 2 ids, offset is 2/3
                        // and tfidf grows by half. Once terms.Count reaches twice words.Count,
                        // offset is 0 or below and no division happens.
                        var offset = 1 - (double)Math.Abs(words.Count - terms.Count) / words.Count;
                        if (offset > 0)
                        {
                            tfidf /= offset;
                        }

                        finddoc.Distance = tfidf;
                    }
                    else
                    {
                        finddoc.Distance = terms.Count;
                    }


                    if (docIds.FastAny() && docIds.ContainsKey(c.Key))
                    {
                        // An earlier score is combined by geometric mean: 4 and 1 give 2, and a
                        // zero on either side gives 0.
                        finddoc.Distance = Math.Sqrt(finddoc.Distance * docIds[c.Key].Distance);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns the index idf of the given ids; the field argument does not affect the result.
        /// </summary>
        private double CalcTfidf(List<long> termids, IndexField indexField)
        {
            return _documentIndex.GetIdf(termids);

        }

        /// <summary>
        /// The summed group fractions equal termids.Count/count, so the result is the idf of the
        /// distinct ids scaled by that ratio. Find passes the list length, which makes the ratio 1.
        /// </summary>
        private double CalcTfidf(List<long> termids, int count)
        {
            var idf = _documentIndex.GetIdf(termids.Distinct().ToList());

            var freq = termids.GroupBy(x => x)
                .Sum(x => (double)x.Count() / count);


            var allfreq = freq * idf;

            return allfreq;

        }


        /// <summary>
        /// field is not passed on: the ids are loaded and looked up in the held index with no field
        /// or document restriction.
        /// </summary>
        public IDictionary<long, FindTermResult> Find(string field, List<long> termids)
        {
            var indexIds = termids;

            DocumentIndex.LoadTerms(indexIds);

            return DocumentIndex.Find(indexIds);
        }


        /// <summary>
        /// Fills and searches the query against the held index in the given context, or a new one,
        /// and returns that context; its FoundDocuments holds the matches.
        /// </summary>
        public SearchQueryContext Search(Query query, SearchQueryContext context = null)
        {
            context = context ?? SearchQueryContext.Create();
            query.SearchQueryContext = context;

            using (var log = new TimingLog(_localLogger, "Fill search query"))
            {
                // Fill returns the ids gathered for the query. They are loaded in one call before
                // FillFreq runs, the same order Fill(BooleanQuery) uses.
                var allTermIds = IndexSearcherHelper.Fill(_documentIndex, _morphology, query);

                _documentIndex.LoadTerms(allTermIds);
                IndexSearcherHelper.FillFreq(_documentIndex, _morphology, query);
            }

            Search(query, Occur.MUST, _documentIndex);

            return context;
        }

        /// <summary>
        /// Prepares a boolean query the way Search does, without running it.
        /// </summary>
        public void Fill(BooleanQuery bq)
        {
            var allTermIds = IndexSearcherHelper.Fill(_documentIndex, _morphology, bq);
            _documentIndex.LoadTerms(allTermIds);
            IndexSearcherHelper.FillFreq(_documentIndex, _morphology, bq);
        }

        /// <summary>
        /// Each query node runs at most once, because IsProcessed is set before dispatch, so
        /// revisiting a node or searching the same object twice does nothing. Query types other
        /// than the four handled here are marked processed and ignored.
        /// </summary>
        public void Search(Query query, Occur occur, IDocumentIndex documentIndex)
        {
            if (query.IsProcessed)
            {
                return;
            }
            query.IsProcessed = true;
            if (query is TermQuery tq)
            {
                SearchByTermQuery(occur, documentIndex, tq);
                return;
            }
            if (query is BooleanQuery bq)
            {
                SearchBoolean(documentIndex, bq);
                return;
            }

            if (query is SpanQuery sq)
            {
                using (var log = new TimingLog(_localLogger, "Span query"))
                {
                    SearchSpan(occur, documentIndex, sq); 
                }
                return;
            }


            if (query is PhraseQuery pq)
            {
                using (var log = new TimingLog(_localLogger, "Phraze query"))
                {
                    SearchPhraze(occur, documentIndex, pq); 
                }
                return;
            }

        }

        private void SearchByTermQuery(Occur occur, IDocumentIndex documentIndex, TermQuery tq)
        {
            var searchQueryContext = tq.SearchQueryContext;

            using (var log = new TimingLog(_localLogger, "Term query"))
            {
                // Empty BacketIds skips the index lookup.
                if (tq.BacketIds.FastAny())
                {
                    // Candidates are limited to the first non-null of this context's
                    // FoundDocuments, the previous context's FoundDocuments, and MustDocuments.
                    var docIds = searchQueryContext.FoundDocuments ??
                                 searchQueryContext?.Prev?.FoundDocuments ?? searchQueryContext?.MustDocuments;


                    var found1 = documentIndex.Find(tq.Field, tq.BacketIds, docIds);
                    searchQueryContext.Add(found1, occur, true);

                }
                else
                {
                    // A term with no bucket ids still reports to the context, with null matches
                    // and the same occur.
                    searchQueryContext.Add(null, occur, true);
                }
            }
        }

        private void SearchBoolean(IDocumentIndex documentIndex, BooleanQuery bq)
        {
            var searchQueryContext = bq.SearchQueryContext;

            using (var log = new TimingLog(_localLogger, "Boolquery"))
            {
                var booleanClausesOr =
                    bq.Clauses.Where(x => x.Occur == Occur.SHOULD).ToArray();

                var booleanClausesMust =
                    bq.Clauses.Where(x => x.Occur == Occur.MUST);
                var booleanClausesMustAll =
                    bq.Clauses.Where(x => x.Occur == Occur.MUST_NOT);



                // MUST clauses share this context and run in ascending Freq order. Later clauses
                // read the documents found so far from the shared context, and the loop stops at
                // the first clause that leaves nothing.
                foreach (var clause in booleanClausesMust.OrderBy(x => x.Query.Freq))
                {
                    clause.Query.SearchQueryContext = searchQueryContext;
                    Search(clause.Query, clause.Occur, documentIndex);
                    if (!searchQueryContext.FoundDocuments.FastAny())
                    {
                        break;
                    }

                    // MustDocuments becomes the set found so far, which phrase children use as
                    // their restriction.
                    searchQueryContext.MustDocuments = searchQueryContext.FoundDocuments;
                }

                // SHOULD clauses take one of two paths. If documents are already found, their
                // matches are merged and added as one MUST set; if not, each clause adds its own
                // matches straight to this context.
                if (booleanClausesOr.FastAny())
                {
                    if (searchQueryContext.FoundDocuments.FastAny())
                    {
                        SearchBooleanOr(documentIndex,
                            searchQueryContext, booleanClausesOr);
                    }
                    else
                    {
                        SearchBolleanOrNoPrev(documentIndex,
                            searchQueryContext, booleanClausesOr);
                    }
                }


                if (searchQueryContext.FoundDocuments.FastAny())
                {

                    // MUST_NOT clauses run only when there is something left to exclude, each in a
                    // child of the current context, where the clause's own matches are found before
                    // they are excluded here.
                    foreach (var clause in booleanClausesMustAll)
                    {
                        clause.Query.SearchQueryContext =
                            SearchQueryContext.Create(searchQueryContext);
                        Search(clause.Query, Occur.MUST, documentIndex);

                        var prevQueryContext = clause.Query.SearchQueryContext;
                        if (!prevQueryContext.FoundDocuments.FastAny())
                        {
                            continue;
                        }

                        searchQueryContext.Add(prevQueryContext.FoundDocuments,
                            clause.Occur, true);

                    }
                }
            }
        }

        private void SearchBolleanOrNoPrev(IDocumentIndex documentIndex,
            SearchQueryContext searchQueryContext,
            BooleanClause[] booleanClauses)
        {
            if (!booleanClauses.FastAny())
            {
                return;
            }

            // Each clause uses the context already attached to its query and copies MustDocuments
            // and ShowHighlight from the parent. The parent's Add is called from parallel workers,
            // so the order in which clauses report is not fixed.
            Parallel.ForEach(booleanClauses,
                cls =>
                {
                    var tScor = cls.Query.SearchQueryContext;
                    tScor.MustDocuments = searchQueryContext.MustDocuments;
                    tScor.ShowHighlight = searchQueryContext.ShowHighlight;

                    Search(cls.Query, cls.Occur, documentIndex);

                    if (tScor.FoundDocuments.FastAny())
                    {
                        searchQueryContext.Add(tScor.FoundDocuments, cls.Occur, true);

                    }

                });
        }

        private void SearchBooleanOr(IDocumentIndex documentIndex,
            SearchQueryContext searchQueryContext,
            BooleanClause[] booleanClauses)
        {
            if (!booleanClauses.FastAny())
            {
                return;
            }

            // scOr gathers the clauses' matches. Each clause runs as MUST in a new context built
            // from the current one, so the term lookups can read the current results.
            var scOr = SearchQueryContext.Create(searchQueryContext);

            Parallel.ForEach(booleanClauses,
               cls =>
               {
                   var tScor = new SearchQueryContext(searchQueryContext);
                   cls.Query.SearchQueryContext = tScor;

                   Search(cls.Query, Occur.MUST, documentIndex);

                   if (tScor.FoundDocuments.FastAny())
                   {
                       scOr.Add(tScor.FoundDocuments, cls.Occur, true);

                   }

               });

            // The combined SHOULD matches enter the current context once, as a MUST set.
            searchQueryContext.Add(scOr.FoundDocuments, Occur.MUST, true);
        }

        private static void SearchPhraze(Occur occur, IDocumentIndex documentIndex, PhraseQuery pq)
        {
            var searchQueryContext = pq.SearchQueryContext;
            var field = pq.Field;
            var backets = pq.Backets;

            // Frequencies are fetched only for multi-bucket phrases; GetDocuments orders the
            // buckets by them.
            if (backets != null && backets.Length > 1)
            {
                foreach (var backet in backets)
                {
                    backet.Freq = documentIndex.GetFreqOfTerms(backet.TermIds);
                }
            }

            // Candidates come from GetDocuments, restricted to MustDocuments when that is set.
            var docIds = GetDocuments(field, documentIndex, backets, searchQueryContext.MustDocuments);


            // A one-bucket phrase needs no position check, so its document matches are final.
            if (backets != null && backets.Length == 1)
            {
                searchQueryContext.Add(docIds, occur, true);
                return;
            }


            if (docIds != null && docIds.Count > 0)
            {
                // Candidates are loaded in short form within the context's timestamp range.
                // Positions are then checked in SearchPh with Slop 1.
                var foundDocs = documentIndex.Get(new DocumentRequest()
                {
                    ArrayIds = docIds.Keys.ToArray(),
                    IsShort = true,
                    TimeStampTo = searchQueryContext.TimestampTo,
                    TimeStampFrom = searchQueryContext.TimestampFrom,
                });



                var found33 = SearchPh(
                    new PhraseQueryContext
                    {
                        Slop = 1,
                        InDirection = true,
                        backets = pq.Backets,
                        field = field,
                        ShowHighlight = pq.SearchQueryContext.ShowHighlight
                    }, foundDocs);
                searchQueryContext.Add(found33, occur, true);
            }
        }

        private void SearchSpan(Occur occur, IDocumentIndex documentIndex, SpanQuery sq)
        {
            var searchQueryContext = sq.SearchQueryContext;

            var searchQueryContextLeft = SearchQueryContext.Create(searchQueryContext);
            var searchQueryContextRight = SearchQueryContext.Create(searchQueryContext);

            Dictionary<long, IndexDocument> docs;

            IDictionary<long, FindTermResult> rigthResult = null;
            IDictionary<long, FindTermResult> leftResult = null;
            IDictionary<long, FindTermResult> result = null;

            // A side with no terms ends the span search without reporting anything to the context.
            if (!sq.Left.ExtractTerms().Any() || !sq.Right.ExtractTerms().Any())
            {
                return;
            }

            sq.Left.SearchQueryContext = searchQueryContextLeft;
            sq.Right.SearchQueryContext = searchQueryContextRight;

            // The side with the lower Freq runs first. The other side runs only when the first
            // finds documents, in a new context built from the first one, whose MustDocuments are
            // the first side's matches.
            if (sq.Left.Freq < sq.Right.Freq)
            {
                Search(sq.Left, Occur.MUST, documentIndex);

                if (searchQueryContextLeft.FoundDocuments.FastAny())
                {
                    searchQueryContextLeft.MustDocuments = searchQueryContextLeft.FoundDocuments;
                    sq.Right.SearchQueryContext = searchQueryContextRight = SearchQueryContext.Create(searchQueryContextLeft);

                    Search(sq.Right, Occur.MUST, documentIndex);

                    leftResult = searchQueryContextLeft.FoundDocuments;
                    rigthResult = searchQueryContextRight.FoundDocuments;
                }
            } else
            {
                Search(sq.Right, Occur.MUST, documentIndex);

                if (searchQueryContextRight.FoundDocuments.FastAny())
                {
                    searchQueryContextRight.MustDocuments = searchQueryContextRight.FoundDocuments;
                    sq.Left.SearchQueryContext = searchQueryContextLeft = SearchQueryContext.Create(searchQueryContextRight);

                    Search(sq.Left, Occur.MUST, documentIndex);

                    leftResult = searchQueryContextLeft.FoundDocuments;
                    rigthResult = searchQueryContextRight.FoundDocuments;
                }
            }



            // If either side found nothing, the span reports null matches.
            if (!rigthResult.FastAny() ||
                !leftResult.FastAny())
            {
                searchQueryContext.Add(null, occur, true);
                return;
            }


            // The smaller of the two match sets drives the document load. Under MUST it is also
            // added to the context first, with false as the last Add argument.
            if (rigthResult.Count < leftResult.Count)
            {
                result = rigthResult;
            }
            else
            {
                result = leftResult;
            }

            // sc collects span matches from the parallel workers and is created without a prior
            // context.
            var sc = new SearchQueryContext(null);

            if (result.FastAny())
            {
                if (occur == Occur.MUST)
                {
                    searchQueryContext.Add(result, occur, false);
                }

                // Documents outside the timestamp range are not loaded, so they are absent from
                // docs and skipped below.
                var foundDocs = documentIndex.Get(new DocumentRequest()
                {
                    ArrayIds = result.Keys.ToArray(),
                    IsShort = true,
                    TimeStampTo = searchQueryContext.TimestampTo,
                    TimeStampFrom = searchQueryContext.TimestampFrom
                });

                docs = new Dictionary<long, IndexDocument>(foundDocs.Count);

                foreach (var fd in foundDocs)
                {
                    docs[fd._id] = fd;
                }

                // Only documents found by both sides are checked. Each gets a two-bucket context
                // (the left side's matched ids, then the right side's) with the span's distance
                // and order flag.
                Parallel.ForEach(leftResult,
                    l =>
                    {
                        var id = l.Key;
                        if (!rigthResult.ContainsKey(id)) return;



                        var right = rigthResult[id];
                        var left = leftResult[id];

                        var leftMust = left.TermIds;
                        var rightMust = right.TermIds;

                        var context = new PhraseQueryContext()
                        {
                            Slop = sq.Distance,
                            InDirection = sq.InOrder,
                            Prev = right.FieldTerms,
                            backetIds = new[]
                            {
                                leftMust,
                                rightMust,
                            },
                            ShowHighlight = searchQueryContext?.ShowHighlight == true,
                            field = sq.Field,
                            DocTerms = new Dictionary<long, FindTermResult>()
                        };

                        // The union of both sides' ids goes into DocTerms, which
                        // SearchSpanMultyTermBacket intersects with each bucket.
                        var fTerm = new FindTermResult()
                        {
                            TermIds = new List<long>(),
                            DocumentId = id
                        };

                        fTerm.DocumentId = id;
                        fTerm.TermIds.AddRange(left.TermIds);
                        fTerm.TermIds.AddRange(right.TermIds);


                        context.DocTerms.Add(id, fTerm);

                        if (!docs.ContainsKey(id)) return;
                        


                        var t = new List<IndexDocument>(1) { docs[id] };
                        var found2 = SearchSpan(context, t);

                        // Each worker adds its document's match to sc as SHOULD.
                        sc.Add(found2, Occur.SHOULD, true);
                    });



                // The results collected in sc reach the span's context with the span's own occur.
                searchQueryContext.Add(sc.FoundDocuments, occur, true);
            }
        }

        /// <summary>
        /// Checks each document field by field and stops at the first field that matches. A single
        /// bucket only needs presence, while several buckets need positions. context.Positions is
        /// replaced by an empty list at the end.
        /// </summary>
        private static IDictionary<long, FindTermResult> SearchSpan(PhraseQueryContext context, IEnumerable<IndexDocument> foundDocs)
        {
            var scoreDocs = new Dictionary<long, FindTermResult>();
            var positions = new List<PhraseFoundPosition>(0);

            foreach (var doc in foundDocs)
            {
                var fields = doc.GetFields(context.field);
                var backetIds = context.backetIds;

                var docId = doc.Id;

                foreach (var indexField in fields)
                {
                    if (indexField == null)
                    {
                        continue;
                    }


                    if (backetIds != null && backetIds.Length == 1)
                    {

                        if (!SearchSpanSingleBacket(scoreDocs, indexField, backetIds, docId))
                        {
                            continue;
                        }

                        break;
                    }



                    if (SearchSpanMultyTermBacket(context, scoreDocs, indexField, backetIds, docId))
                    {
                        break;
                    }
                }
            }

            context.Positions = positions;

            return scoreDocs;
        }

        private static bool SearchSpanMultyTermBacket(PhraseQueryContext context, IDictionary<long, FindTermResult> scoreDocs, IndexField indexField, List<long>[] backetIds, long docId)
        {
            var counter = 0;
            // prev is the document's DocTerms entry, which must exist for docId. Each bucket is
            // reduced to the ids the document actually matched.
            var prev = context.DocTerms[docId];

            var prevTermIds = backetIds[0].Intersect(prev.TermIds).Distinct().ToList();

            // Occurrences in this field of the first bucket's ids; none means this field does not
            // match.
            var foundTerms = indexField.Find(prevTermIds);

            if (!foundTerms.FastAny())
            {
                return false;
            }


            counter++;

            // found.TermIds and prevTermIds are the same list object, so ids added below also
            // reach the Find(nowIdIds, prevTermIds) calls.
            var found = new FindTermResult()
            {
                DocumentId = docId,
                TermIds = prevTermIds
            };


            var prevPosition = new List<IndexFieldTerm>(prev.TermIds.Count);

            var isShowHighlight = context.ShowHighlight;

            // Buckets are chained: the occurrences kept for one bucket become the starting points
            // for the next, and the loop stops once none remain.
            for (; counter < backetIds.Length; counter++)
            {
                if (!foundTerms.FastAny())
                    break;

                var currentFoundPositions = new List<IndexFieldTerm>();

                // Each later bucket is likewise reduced to the ids the document matched, and those
                // ids join the result.
                var nowIdIds = backetIds[counter].Intersect(prev.TermIds).ToList();

                foreach (var id in nowIdIds)
                {
                    if (!found.TermIds.Contains(id))
                    {
                        found.TermIds.Add(id);
                    }

                }



                var foundTerms2 = indexField.Find(nowIdIds, prevTermIds);


                foreach (var prevTerm in foundTerms)
                {
                    if (!foundTerms2.FastAny())
                    {
                        continue;
                    }

                    foreach (var nowTerm in foundTerms2)
                    {
                        // nowTerm is passed as end, so with InDirection it must have the higher
                        // position, by 1 up to Slop.
                        var onDistance = IsOnDistance(nowTerm._position, prevTerm._position, context.Slop, context.InDirection);
                        if (!onDistance)
                        {
                            continue;
                        }

                        // With no recorded positions, every pair within distance is kept.
                        // Otherwise a pair is kept only if one of its terms lies within a recorded
                        // position's Distance of that position's start or end, in either
                        // direction.
                        var isExist = !context.Positions.Any();
                        if (context.Positions.Any())
                        {
                            foreach (var position in context.Positions)
                            {
                                if (IsOnDistance(prevTerm._position, position.Start, position.Distance, false))
                                {
                                    isExist = true;
                                    break;
                                }

                                if (IsOnDistance(prevTerm._position, position.End, position.Distance, false))
                                {
                                    isExist = true;
                                    break;
                                }

                                if (IsOnDistance(nowTerm._position, position.Start, position.Distance, false))
                                {
                                    isExist = true;
                                    break;
                                }

                                if (IsOnDistance(nowTerm._position, position.End, position.Distance, false))
                                {
                                    isExist = true;
                                    break;
                                }
                            }
                        }


                        if (!isExist)
                        {
                            continue;
                        }


                        // Only the later term is carried forward to the next bucket; both terms go
                        // to the highlight list when highlighting is on.
                        currentFoundPositions.Add(nowTerm);
                        if (isShowHighlight)
                        {
                            prevPosition.Add(nowTerm);
                            prevPosition.Add(prevTerm);
                        }
                    }
                }

                foundTerms = currentFoundPositions;
            }

            // A document matches when some occurrences survive the last bucket. Dictionary.Add
            // throws on an id already present; SearchSpan stops at the first field that returns
            // true.
            if (foundTerms.Any())
            {

                if (isShowHighlight)
                {
                    found.FieldTerms = prevPosition;
                }


                scoreDocs.Add(docId, found);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the document with one id per occurrence of the first bucket's ids, repeats
        /// included.
        /// </summary>
        private static bool SearchSpanSingleBacket(IDictionary<long, FindTermResult> scoreDocs, IndexField indexField, List<long>[] backetIds, long docId)
        {
            var result = false;
            var firstBacket = backetIds.FirstOrDefault();
            var foundTerms = indexField.Find(firstBacket);
            if (foundTerms?.Count > 0)
            {
                var found = new FindTermResult()
                {
                    DocumentId = docId,
                    TermIds = foundTerms.Select(x => x._termId).ToList()
                };
                result = true;
                scoreDocs.Add(docId, found);
            }

            return result;
        }


        /// <summary>
        /// True when end lies 1 to slop positions after start; without inDirection, a position
        /// before start also counts. With start 5 and slop 2, end 7 passes, end 3 passes only
        /// without inDirection, and end 5 never passes. A slop of 0 never matches.
        /// </summary>
        private static bool IsOnDistance(int end, int start, int slop, bool inDirection)
        {
            var sub = end - start;
            if (sub < 0 && !inDirection)
            {
                sub = Math.Abs(sub);
            }


            return sub > 0 && sub <= slop;
        }

        /// <summary>
        /// Multi-bucket phrases are checked in every field of the document and merged per id, while
        /// one bucket still stops at the first matching field. All complete phrase positions are
        /// stored in context.Positions.
        /// </summary>
        private static IDictionary<long, FindTermResult> SearchPh(PhraseQueryContext context, List<IndexDocument> foundDocs)
        {
            var scoreDocs = new Dictionary<long, FindTermResult>();
            var positions = new List<PhraseFoundPosition>();
            var backetIds = context.backets;
            foreach (var doc in foundDocs)
            {
                var fields = doc.GetFields(context.field);
                foreach (var indexField in fields)
                {
                    if (indexField == null)
                    {
                        continue;
                    }

                    if (backetIds.Length == 1)
                    {

                        if (!SearchPhrazeSingleTermBacket(scoreDocs, backetIds, doc, indexField))
                        {
                            continue;
                        }

                        break;
                    }

                    SearchPhrazeMultyTermBacket(context, scoreDocs, positions, backetIds, doc, indexField);
                }
            }

            context.Positions = positions;

            return scoreDocs;
        }

        private static bool SearchPhrazeMultyTermBacket(PhraseQueryContext context,
            IDictionary<long, FindTermResult> scoreDocs,
            List<PhraseFoundPosition> positions,
            TermBacket[] backetIds, IndexDocument document, IndexField indexField)
        {


            // indexField.Terms is read by position: slot i is taken as the term at position i.
            var terms = indexField.Terms;
            var backet = backetIds[0];
            // Occurrences of the first bucket's ids in this field are the phrase starting points.
            var foundTerms = indexField.Find(backet.TermIds);
            if (!foundTerms.FastAny())
            {
                return false;
            }

            var counter = 1;
            // termIds is also found.TermIds, so the ids of later phrase words end up in the
            // result.
            var termIds = foundTerms.Select(x => x._termId).Distinct().ToList();

            var found = new FindTermResult()
            {
                DocumentId = document.Id,
                TermIds = termIds

            };

            var currentPosition = new List<IndexFieldTerm>(backet.TermIds.Count);


            var prevPosition = new List<IndexFieldTerm>(backet.TermIds.Count);

            var size1 = backetIds.Length;
            var indexFieldSize = terms.Length;

            foreach (var term in foundTerms)
            {
                // The next word is looked for Slop positions after this one, and each further word
                // one position beyond that. With Slop 1, three buckets and a hit at 4 in a 10-term
                // field, terms[5] must be in bucket 1 and terms[6] in bucket 2. A hit at 8 runs
                // out at position 10 and is rejected.
                var nextPosition1 = term._position + context.Slop;
                currentPosition.Clear();
                currentPosition.Add(term);
                counter = 1;
                for (; counter < size1; nextPosition1++, counter++)
                {

                    if (indexFieldSize <= nextPosition1)
                    {
                        break;
                    }


                    var nextTerm = terms[nextPosition1];

                    var nextTermId = nextTerm._termId;




                    // A word outside its bucket ends the attempt from this starting point.
                    if (!backetIds[counter].TermIds.Contains(nextTermId))
                    {
                        break;
                    }

                    if (!currentPosition.Contains(nextTerm))
                    {
                        currentPosition.Add(nextTerm);

                    }

                    if (!termIds.Contains(nextTermId))
                    {
                        termIds.Add(nextTermId);
                    }
                }

                // Only complete phrases count, and each is recorded as a span from its first word
                // to its last.
                if (currentPosition.Count != size1)
                    continue;

                positions.Add(new PhraseFoundPosition()
                {
                    Distance = 1,
                    Start = term.Position,
                    End = currentPosition.Last().Position
                });


                prevPosition.AddRange(currentPosition);
            }

            // FieldTerms is set only when highlighting is on.
            if (context.ShowHighlight)
            {
                found.FieldTerms = prevPosition;
            }

            // The document counts once any phrase was complete. An existing entry for it gets the
            // new ids merged in without repeats.
            if (prevPosition.Any())
            {
                if (scoreDocs.ContainsKey(document.Id))
                {
                    var source = scoreDocs[document.Id];
                    source.TermIds.AddRange(found.TermIds);
                    source.TermIds = source.TermIds.Distinct().ToList();
                }
                else
                {
                    scoreDocs.Add(document.Id, found);
                }
                return true;
            }

            return false;
        }




        /// <summary>
        /// Any occurrence of an id from the first bucket is enough. Ids merge into an existing
        /// entry without repeats, while a new entry keeps one id per occurrence.
        /// </summary>
        private static bool SearchPhrazeSingleTermBacket(IDictionary<long, FindTermResult> scoreDocs, TermBacket[] backetIds, IndexDocument document, IndexField indexField)
        {
            var result = false;
            var firstBacket = backetIds.FirstOrDefault();
            var foundTerms = indexField.Find(firstBacket.TermIds);
            if (foundTerms?.Count > 0)
            {
                if (scoreDocs.ContainsKey(document.Id))
                {
                    var source = scoreDocs[document.Id];
                    source.TermIds.AddRange(foundTerms.Select(x => x._termId));
                    source.TermIds = source.TermIds.Distinct().ToList();
                }
                else
                {
                    scoreDocs.Add(document.Id, new FindTermResult()
                    {
                        DocumentId = document.Id,
                        TermIds = foundTerms.Select(x => x._termId).ToList(),
                    });
                }


                result = true;
            }

            return result;
        }


        /// <summary>
        /// Returns documents holding the buckets' ids, narrowing one bucket at a time from the
        /// least frequent.
        /// </summary>
        private static IDictionary<long, FindTermResult> GetDocuments(string field, IDocumentIndex documentIndex, TermBacket[] backets, 
            IDictionary<long, FindTermResult> docIds = null)
        {
            if (!backets.FastAny())
            {
                return null;
            }

            var docs = docIds;

            // One bucket needs a single lookup, restricted to docIds when they are given.
            if (backets.Length == 1)
            {
                if (docs != null)
                {
                    return documentIndex.Find(field, backets[0].TermIds, docs);

                }

                return documentIndex.Find(field, backets[0].TermIds);

            }


            // Least frequent bucket first, so the first lookups produce the smallest sets.
            var sortedTermBackets = backets.OrderBy(x => x.Freq).ToArray();

            // Without docIds, the first step pairs the two rarest buckets through FindGroup, so i
            // starts at 1. With docIds, every bucket from index 0 narrows that set with Find.
            for (int i = docs == null ? 1 : 0; i < sortedTermBackets.Length; i++)
            {
                IDictionary<long, FindTermResult> foundDocs;
                var sortedTermBacket = sortedTermBackets[i];
                var termids = sortedTermBacket.TermIds;
                if (docs == null)
                {
                    foundDocs = documentIndex.FindGroup(field, sortedTermBackets[0].TermIds, termids);

                }
                else
                {
                    foundDocs = documentIndex.Find(field, termids, docs);

                }

                // A bucket that matches nothing stops the loop, and docs keeps the last non-empty
                // set rather than an empty one.
                if (!foundDocs.FastAny())
                {
                    break;
                }
                docs = foundDocs;

            }
            return docs;
        }
    }
}
