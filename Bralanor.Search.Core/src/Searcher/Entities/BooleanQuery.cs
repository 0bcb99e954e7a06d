/*
 * A boolean query holds an ordered list of BooleanClause items, each a subquery with an Occur
 * mode. ExtractTerms flattens the subqueries' term buckets by mode: MUST buckets pass through one
 * for one, all SHOULD term ids pool into one shared container, and MUST_NOT clauses add nothing.
 * Freq is the sum of the clause frequencies, fixed only once CacheFreq is called. ToString and
 * Clone walk the clauses in order, and Clone recurses through each subquery's own Clone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Searcher.Entities
{
	public class BooleanQuery : Query
	{
		/// <summary>
		/// Read by Freq only after CacheFreq has set _hasCachedFreq.
		/// </summary>
		private long _cachedFreq;
		private bool _hasCachedFreq;

		public BooleanQuery()
		{
			Clauses = new List<BooleanClause>(10);
		}


		public virtual void Add(BooleanClause clause)
		{
			Clauses.Add(clause);
		}

		public virtual void Add(Query query, Occur occur)
		{
			Clauses.Add(new BooleanClause(query, occur));
		}

		public virtual System.Collections.Generic.IList<BooleanClause> Clauses { get; }

		internal override IEnumerable<TermBacketContainer> ExtractTerms()
		{
			var result = new List<TermBacketContainer>();
			// One container with one bucket, shared by every SHOULD clause. It is appended to
			// result once per SHOULD clause, after that clause's ids are added.
			var SHOULDResult = new TermBacketContainer
			{
				TermBacketIds = new List<long>[1]
			};
			SHOULDResult.TermBacketIds[0] = new List<long>();
			foreach (var item in Clauses)
			{
				var terms = item.Query.ExtractTerms();
				switch (item.Occur)
				{
					case Occur.MUST:
						{
							result.AddRange(terms);
						}
						break;
					case Occur.SHOULD:
						{
							foreach (var src in terms)
							{
								foreach (var trm in src.TermBacketIds)
								{
									SHOULDResult.TermBacketIds[0].AddRange(trm);
								}
							}
							result.Add(SHOULDResult);
						}
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Until CacheFreq runs, every read recomputes the sum over the clauses. Assignments are
		/// ignored.
		/// </summary>
		public override long Freq
		{
			get
			{
				if (!_hasCachedFreq)
				{
					return GetFreq();
				}

				return _cachedFreq;
			}

			set
			{
				//Do nothing
			}
		}

		/// <summary>
		/// Sums each clause's Freq, so nested boolean queries add up recursively. With no clauses
		/// the sum is 0.
		/// </summary>
		public long GetFreq()
		{
			var clauses = Clauses;
			if (clauses == null) return 0;
			long sum = 0;
			for (int i = 0; i < clauses.Count; i++)
			{
				sum += clauses[i].Query.Freq;
			}
			return sum;
		}

		/// <summary>
		/// Freezes the current sum. Clauses added later do not change Freq.
		/// </summary>
		internal void CacheFreq()
		{
			_cachedFreq = GetFreq();
			_hasCachedFreq = true;
		}

		/// <summary>
		/// The separator comes from the previous clause's Occur, not the current one, and the first
		/// clause gets no prefix. Nested boolean queries are wrapped in parentheses. For example,
		/// [MUST a, SHOULD b, MUST_NOT c] gives "a AND b -c".
		/// </summary>
		public override string ToString()
		{
			StringBuilder buffer = new StringBuilder();
			if (Clauses?.Count > 0)
			{
				Occur? curoccur = null;
				foreach (BooleanClause c in Clauses)
				{
					BooleanQuery subQuery = c.Query as BooleanQuery;
					switch (c.Occur)
					{
						case Occur.MUST_NOT:
							if (curoccur.HasValue)
							{
								buffer.Append(" -");
							}
							break;

						default:
							if (curoccur.HasValue)
							{
								if (curoccur.Value == Occur.MUST)
								{
									buffer.Append(" AND ");
								}
								else if (curoccur.Value == Occur.SHOULD)
								{
									buffer.Append(" OR ");
								}
							}
							break;
					}
					if (subQuery != null)
					{
						buffer.Append("(");
					}
					buffer.Append(c.Query);
					if (subQuery != null)
					{
						buffer.Append(")");
					}
					curoccur = c.Occur;
				}

			}
			return buffer.ToString();
		}

		/// <summary>
		/// Each clause's query is cloned and its Occur copied. The new query starts with no cached
		/// frequency.
		/// </summary>
		public override Query Clone()
		{
			var result = new BooleanQuery();
			if (Clauses?.Count > 0)
			{
				foreach (BooleanClause c in Clauses)
				{
					var x = new BooleanClause(c.Query.Clone(), c.Occur);
					result.Add(x);
				}
			}
			return result;
		}
	}
}
