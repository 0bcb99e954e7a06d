/*
 * Represents a list of clauses, each a subquery with an Occur, and lets that tree be walked for
 * term ids, total frequency, a text form and a deep copy. ExtractTerms, GetFreq, ToString and
 * Clone each recurse into the clause queries, so nested BooleanQuery or SpanQuery clauses are
 * handled by their own overrides. Clauses keep insertion order, and ToString relies on that order
 * when it picks the joiner between neighbours.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public class BooleanQuery : Query
    {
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
        public virtual IList<BooleanClause> Clauses { get; }

        /// <summary>
        /// Merges the term-id containers of the clauses. A MUST clause passes its sub-containers
        /// through unchanged, while every id list from SHOULD clauses is pooled into the single
        /// list of shouldContainer. Any other occur, such as MUST_NOT, adds nothing.
        /// </summary>
        internal override IEnumerable<TermBacketContainer> ExtractTerms()
        {
            List<TermBacketContainer> containers = new List<TermBacketContainer>();
            TermBacketContainer shouldContainer = new TermBacketContainer
            {
                TermBacketIds = new List<long>[1]
            };
            shouldContainer.TermBacketIds[0] = new List<long>();

            foreach (var clause in Clauses)
            {
                var subContainers = clause.Query.ExtractTerms();
                Occur occur = clause.Occur;
                switch (occur)
                {
                    case Occur.MUST:
                        containers.AddRange(subContainers);
                        break;
                    case Occur.SHOULD:
                        foreach (var subContainer in subContainers)
                        {
                            foreach (var ids in subContainer.TermBacketIds)
                            {
                                shouldContainer.TermBacketIds[0].AddRange(ids);
                            }
                        }
                        containers.Add(shouldContainer);
                        break;
                }

            }
            return containers;
        }

        /// <summary>
        /// The setter is empty, so the value is always recomputed from the clauses and any assigned
        /// value is dropped.
        /// </summary>
        public override long Freq { get => GetFreq(); set { } }
        public long GetFreq()
        {
            // Sums the Freq of each clause query, so clauses with Freq 4 and 6 give 10; with no
            // clauses, or null Clauses, the result is 0.
            if (Clauses?.Count > 0)
            {
                return Clauses.Sum(x => x.Query.Freq);
            }
            return 0;
        }
        public override string ToString()
        {
            var builder = new StringBuilder();

            if (Clauses?.Count > 0)
            {
                Occur? prevClauseOccur = null;

                foreach (BooleanClause c in Clauses)
                {
                    // Nested boolean queries are wrapped in parentheses so their own joiners stay
                    // grouped.
                    bool needParens = (c.Query as BooleanQuery) != null;
                    // A MUST_NOT clause that follows another clause is written with a leading " -"
                    // instead of a joiner.
                    if (c.Occur == Occur.MUST_NOT)
                    {
                        if (prevClauseOccur != null)
                        {
                            builder.Append(" -");
                        }
                    }
                    else if (prevClauseOccur != null)
                    {
                        // The joiner comes from the previous clause's Occur, not the current one:
                        // a MUST clause a followed by b gives "a AND b", and a SHOULD clause a
                        // followed by b gives "a OR b".
                        switch (prevClauseOccur.Value)
                        {
                            case Occur.MUST:
                                builder.Append(" AND ");
                                break;
                            case Occur.SHOULD:
                                builder.Append(" OR ");
                                break;
                        }
                    }

                    if (needParens)
                    {
                        builder.Append("(");
                    }

                    builder.Append($"{c.Query}");

                    if (needParens)
                    {
                        builder.Append(")");
                    }

                    prevClauseOccur = c.Occur;
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Deep copy: each clause gets a new BooleanClause around a Clone of its query, so changing
        /// the copy's clauses leaves this query untouched.
        /// </summary>
        public override Query Clone()
        {
            var query = new BooleanQuery();

            if (Clauses?.Count > 0)
            {
                foreach (var clause in Clauses)
                {
                    var newClause = new BooleanClause(clause.Query.Clone(), clause.Occur);
                    query.Add(newClause);
                }
            }

            return query;
        }
    }
}
