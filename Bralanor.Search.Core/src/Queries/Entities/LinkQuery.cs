/*
 * Node of the singly linked operand chain the query helper builds, holding one query, its operator
 * and the next node. Add fills an empty node or appends a fresh one through GetNew and returns the
 * tail, which callers must keep as their cursor.
 */
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Queries.Entities
{
    internal sealed class LinkQuery
    {
        private LinkQuery() { }
        public static LinkQuery GetNew(LinkQuery current = null)
        {
            var linkQuery = new LinkQuery();
            if (current != null)
            {
                current.LinkNext = linkQuery;
            }
            return linkQuery;
        }

        public Query Query;
        public ConditionInfo Condition;
        public LinkQuery LinkNext;

        public LinkQuery Add(Query query)
        {
            if (Query == null)
            {
                Query = query;
                return this;
            }

            var link = GetNew(this);
            link.Add(query);
            return link;
        }
    }
}
