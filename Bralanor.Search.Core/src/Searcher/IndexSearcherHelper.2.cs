/*
 * Resolves the words of a query tree into index term ids, then totals how often those terms occur.
 * The Fill overloads walk the tree by query type. They expand each word into buckets of matching
 * terms through wildcard lookup or morphology, store the buckets on the query and return the ids
 * found. The FillFreq overloads walk the same tree afterwards and read those stored buckets and
 * ids to set each query's Freq. Both walks flag every visited query, so each query is handled at
 * most once per walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher
{
    /// <summary>
    /// The class holds no state of its own; all results are written onto the query objects passed
    /// in.
    /// </summary>
    internal static class IndexSearcherHelper
    {
        /// <summary>
        /// 枚举所有进行字频计算
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="bq">布尔查询</param>
        public static void FillFreq(this IDocumentIndex documentIndex, IMorphology morphology, BooleanQuery bq)
        {
            // Each clause goes to the general overload, which dispatches again on the clause's
            // runtime type, so nested boolean queries recurse.
            foreach (var c in bq.Clauses) FillFreq(documentIndex, morphology, c.Query);
        }

        /// <summary>
        /// 进行字频计算
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="query">查询条件</param>
        public static void FillFreq(this IDocumentIndex documentIndex, IMorphology morphology, Query query)
        {
            // The flag is set before any recursion, so a query reached twice adds to its Freq only
            // once. The flag is not cleared in this class, so a second FillFreq over the same tree
            // does nothing.
            if (query.IsFreqCalc) return;
            query.IsFreqCalc = true;

            var bq = query as BooleanQuery;
            var pq = query as PhraseQuery;
            var epq = query as ExPhraseQuery;
            var sq = query as SpanQuery;
            var tq = query as TermQuery;

            if (bq != null) FillFreq(documentIndex, morphology, bq);
            // The Backets, TermIds and BacketIds read below are values the Fill overloads store,
            // so Fill has to run on the tree first. ExPhraseQuery is tested first and the
            // PhraseQuery branch is an else, so a query passing both tests is summed once. Freq is
            // added to rather than reset. Example: starting from 0, buckets of 3 and 5 give 8.
            if (epq != null)
            {
                foreach (var b in epq.Backets)
                {
                    b.Freq = documentIndex.GetFreqOfTerms(b.TermIds);
                    epq.Freq += b.Freq;
                }
            }
            else if (pq != null)
            {
                foreach (var b in pq.Backets)
                {
                    b.Freq = documentIndex.GetFreqOfTerms(b.TermIds);
                    pq.Freq += b.Freq;
                }
            }
            // A span query has no buckets; only its two sides get frequencies, and its own Freq is
            // left as it was.
            if (sq != null) 
            {
                FillFreq(documentIndex, morphology, sq.Left);
                FillFreq(documentIndex, morphology, sq.Right);
            }
            else if (tq != null) 
            {
                // A term query's frequency is taken over all ids of its expansion in one call, not
                // per bucket.
                tq.Freq = documentIndex.GetFreqOfTerms(tq.BacketIds);
            }
        }

        /// <summary>
        /// 枚举所有条件进行分桶
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="bq">布尔查询</param>
        public static List<long> Fill(this IDocumentIndex documentIndex, IMorphology morphology, BooleanQuery bq)
        {
            var conc = new System.Collections.Concurrent.ConcurrentBag<long>();
            // At most two clauses are expanded at a time, and the bag collects ids from both
            // threads. Two clauses can yield the same id, so Distinct removes repeats. The order
            // of the returned ids is not fixed.
            Parallel.ForEach(bq.Clauses, new ParallelOptions { MaxDegreeOfParallelism = 2 }, cl =>
            {
                foreach (var c in Fill(documentIndex, morphology, cl.Query)) conc.Add(c);
            });

            return conc.Distinct().ToList();
        }

        /// <summary>
        /// 使用条件分桶
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="query">查询条件</param>
        public static List<long> Fill(this IDocumentIndex documentIndex, IMorphology morphology, Query query)
        {
            // A query that was already filled returns an empty list instead of its ids. A query
            // reached by two paths contributes only on its first visit, and refilling the same
            // tree returns nothing.
            if (query.IsFill) return new List<long>();

            query.IsFill = true;

            // The tests run in this order, and a query passing more than one goes to the first
            // matching overload. A type matching none returns an empty list with the flag still
            // set.
            var bq = query as BooleanQuery;
            if (bq != null) return Fill(documentIndex, morphology, bq);

            var pq = query as TermQuery;
            if (pq != null) return Fill(documentIndex, morphology, pq);

            var epq = query as ExPhraseQuery;
            if (epq != null) return Fill(documentIndex, morphology, epq);

            var eppq = query as PhraseQuery;
            if (eppq != null) return Fill(documentIndex, morphology, eppq);

            var sq = query as SpanQuery;
            if (sq != null) return Fill(documentIndex, morphology, sq);

            return new List<long>();
        }

        private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, SpanQuery sq)
        {
            var left = Fill(documentIndex, morphology, sq.Left);
            var right = Fill(documentIndex, morphology, sq.Right);
            // Union merges both sides without duplicates, with the right side's ids first.
            return right.Union(left).ToList();
        }

        /// <summary>
        /// 绑定指定分桶查询
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="pq">查询</param>
        private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, PhraseQuery pq)
        {
            // Quote characters are removed, the text is split with the pattern and blank pieces
            // are dropped. Each remaining piece gets one bucket at the same position. Example:
            // "red car" gives two buckets, the first holding ids for RED and its forms, the second
            // for CAR.
            string[] words = Regex.Split(pq.Text.Replace("'", "").Replace("\"", ""), "[\\s-\\._]").Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            var list = new List<long>();
            var backets = new TermBacket[words.Length];
            int count = 0;

            foreach (var word in words)
            {
                if (string.IsNullOrWhiteSpace(word)) continue;

                var bw = backets[count];
                if (bw == null)
                {
                    bw = new TermBacket();
                    backets[count] = bw;
                    bw.Terms = new List<string>();
                    bw.TermIds = new List<long>();
                }
                string val = word.ToUpperInvariant();
                // Wildcard words are matched against index terms. Other words are expanded through
                // morphology, and the word itself is looked up only when morphology knows no
                // lexis. A word matching no term still gets an empty bucket, so bucket positions
                // stay equal to word positions.
                if (IsWildcardContains(val))
                {
                    var lexies = documentIndex.FindTerms(val);
                    Add(documentIndex, lexies, bw);
                }
                else
                {
                    var lexies = morphology.Get(val);
                    if (!lexies.Any()) Add(documentIndex, bw, val);
                    else Add(documentIndex, lexies, bw);
                }
                // Forms of different words can share a term, so the collected ids are deduplicated
                // at the end.
                list.AddRange(bw.TermIds);
                count++;
            }
            pq.Backets = backets;

            return list.Distinct().ToList();
        }

        /// <summary>
        /// 绑定指定分桶聚合查询
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="pq">查询</param>
        private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, ExPhraseQuery pq)
        {
            var list = new List<long>();
            // Buckets come from the morphology matches over the whole text, not from a split. Each
            // bucket holds only the matched word, without its forms. Unlike the PhraseQuery
            // overload, the returned list is not deduplicated.
            var words = morphology.GetMatch(pq.Text);
            var backets = new TermBacket[words.Count];
            int count = 0;

            foreach (var ws in words)
            {
                var bw = backets[count];
                if (bw == null)
                {
                    bw = new TermBacket();
                    backets[count] = bw;
                    bw.Terms = new List<string>();
                    bw.TermIds = new List<long>();
                }
                string val = ws.Word.ToUpperInvariant();
                Add(documentIndex, bw, val);
                list.AddRange(bw.TermIds);
                count++;
            }
            pq.Backets = backets;
            return list;
        }

        /// <summary>
        /// 绑定指定分桶
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="pq">查询</param>
        private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, TermQuery pq)
        {
            // Upper-casing happens here because GetTerms looks the word up unchanged. The returned
            // list is the same object stored in BacketIds.
            var word = pq.Word.ToUpperInvariant();
            var ids = documentIndex.GetTerms(morphology, word);
            pq.Backet = ids.Item1;
            pq.BacketIds = ids.Item2;
            return pq.BacketIds;
        }

        /// <summary>
        /// 获取分桶ID
        /// </summary>
        /// <param name="documentIndex">文档索引实例</param>
        /// <param name="morphology">形态学实例</param>
        /// <param name="word">关键词</param>
        /// <returns>分桶ID</returns>
        public static Tuple<List<string>, List<long>> GetTerms(this IDocumentIndex documentIndex, IMorphology morphology, string word)
        {
            // The word is used exactly as passed, so its case decides which index terms match.
            var items = new List<string>();
            var itemIds = new List<long>();

            if (IsWildcardContains(word))
            {
                var lexies = documentIndex.FindTerms(word);
                Add(documentIndex, lexies, items, itemIds);
            }
            else
            {
                var lexies = morphology.Get(word);
                if (lexies.FastAny())
                {
                    Add(documentIndex, lexies, items, itemIds);
                }
                else
                {
                    // The word goes into items even when the index has no term for it, so items
                    // can hold a word with no id. A word that does exist is added twice, and the
                    // Distinct calls below remove the repeat.
                    Add(documentIndex, items, itemIds, word);
                    items.Add(word);
                }
            }
            itemIds = itemIds.Distinct().ToList();
            items = items.Distinct().ToList();
            return Tuple.Create(items, itemIds);
        }

        /// <summary>
        /// Each lexis adds its base text and every form. Repeats stay until GetTerms applies
        /// Distinct.
        /// </summary>
        private static void Add(IDocumentIndex documentIndex, List<Lexis> lexies, List<string> current, List<long> currentIds)
        {
            foreach (var lex in lexies)
            {
                Add(documentIndex, current, currentIds, lex.Text);
                foreach (var item in lex.Forms) Add(documentIndex, current, currentIds, item);
            }
        }

        private static void Add(IDocumentIndex documentIndex, List<Term> lexies, List<string> current, List<long> currentIds)
        {
            foreach (var lex in lexies) Add(documentIndex, current, currentIds, lex.Value);
        }

        private static void Add(IDocumentIndex documentIndex, List<Lexis> lexies, TermBacket tb)
        {
            foreach (var lex in lexies)
            {
                Add(documentIndex, tb, lex.Text);
                foreach (var item in lex.Forms) Add(documentIndex, tb, item);
            }
        }

        private static void Add(IDocumentIndex documentIndex, List<Term> lexies, TermBacket tb)
        {
            foreach (var lex in lexies) Add(documentIndex, tb, lex.Value);
        }

        /// <summary>
        /// The lookup uses the upper-cased key, but Terms keeps the form as given. An id already in
        /// the bucket is skipped, so its Count is not added to Freq twice.
        /// </summary>
        private static void Add(IDocumentIndex documentIndex, TermBacket tb, string f)
        {
            if (string.IsNullOrEmpty(f)) return;
            string key = f.ToUpperInvariant();
            var term = documentIndex.GetTerm(key);
            if (term == null) return;
            var tid = term.Id;

            if (!tb.TermIds.Contains(tid))
            {
                tb.Terms.Add(f);
                tb.TermIds.Add(tid);
                tb.Freq += term.Count;
            }
            // TermIds is replaced by whatever GetExistsTermIds returns for it, on every call,
            // including calls that added nothing.
            tb.TermIds = documentIndex.GetExistsTermIds(tb.TermIds);
        }

        /// <summary>
        /// Unlike the TermBacket overload, this one neither upper-cases nor skips repeats; words
        /// with no index term are dropped.
        /// </summary>
        private static void Add(IDocumentIndex documentIndex, List<string> current, List<long> currentIds, string word)
        {
            var term = documentIndex.GetTerm(word);
            if (term == null) return;
            long tid = term.Id;
            current.Add(word);
            currentIds.Add(tid);
        }

        /// <summary>
        /// 检查是否是通配符
        /// </summary>
        /// <param name="value">关键词</param>
        public static bool IsWildcardContains(string value) => value.Contains("*") || value.Contains("?");
    }
}
