/*
 * Turns a query string into a BooleanQuery. Parse validates and upper-cases the text, hands it to
 * QueryParser and passes the resulting container tree to GetQuery. GetQuery lays the items out as
 * a chain of LinkQuery nodes, each holding one operand and the operator that follows it or, for
 * NOT, precedes it. The chain is then rewritten in place in a fixed order: distance operators fold
 * neighbours into SpanQuery nodes, runs without operators and runs joined by AND are collapsed by
 * ChainBreak, and the remaining nodes become clauses of one BooleanQuery. GetQuery2 with TryAdd20
 * is an older list-based builder, marked obsolete and called only by itself.
 */
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Queries.Containers;
using Bralanor.Search.Core.Queries.Entities;
using Bralanor.Search.Core.Searcher.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bralanor.Search.Core.Queries.Helpers
{
    public static class SearchQueryParserHelper
    {
        /// <summary>
        /// The whole query is upper-cased with the invariant culture before parsing, so every
        /// produced query sees upper-case text. field defaults to "*" and applies to any item whose
        /// container has no Field of its own; GetQuery on a group returns the BooleanQuery built by
        /// the list overload.
        /// </summary>
        public static Query Parse(this string query, string field = "*")
        {
            Validate(query);

            var queryParser = new QueryParser();
            var upperQuery = query.ToUpperInvariant();
            var queryContainer = queryParser.Parse(upperQuery, field);

            return queryContainer.GetQuery(field) as BooleanQuery;
        }

        /// <summary>
        /// Rejects null or empty input, and any text holding two adjacent double quotes or two
        /// adjacent single quotes (an empty phrase), with InvalidDataException before any parsing
        /// happens.
        /// </summary>
        private static void Validate(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                throw new InvalidDataException("query is empty");
            }

            if (query.Contains("\"\"") || query.Contains("''"))
            {
                throw new InvalidDataException("query contains empty term:" + query);
            }
        }

        internal static Query GetQuery(this GroupContainer groupContainer, string field)
        {
            return GetQuery(groupContainer.Children, field);
        }

        /// <summary>
        /// Builds the operand chain from a flat child list. rootQuery stays on the head node while
        /// rootQueryStart follows the tail; Add returns a new tail when the node already has a
        /// query, so two words without an operator land in separate nodes.
        /// </summary>
        internal static Query GetQuery(List<ItemContainerBase> itemContainerBases, string field)
        {
            var rootQueryStart = LinkQuery.GetNew();
            var rootQuery = rootQueryStart;
            foreach (var itemContainerBase in itemContainerBases)
            {
                // The variable is reassigned rather than scoped per item, so a container's own
                // Field also applies to every later item and to the distance pass after the loop.
                field = itemContainerBase.Field ?? field;
                var value = itemContainerBase.Value;
                switch (itemContainerBase.ItemType)
                {
                    case ItemType.Group:
                        // A group whose text starts with a double quote becomes a PhraseQuery, one
                        // starting with a single quote an ExPhraseQuery; any other group is built
                        // recursively and its BooleanQuery enters the chain as one operand.
                        if (value.StartsWith("\""))
                            rootQueryStart = rootQueryStart.Add(new PhraseQuery(field, value));
                        else if (value.StartsWith("'"))
                            rootQueryStart = rootQueryStart.Add(new ExPhraseQuery(field, value));
                        else
                        {
                            var query = GetQuery(itemContainerBase.Children, field);
                            rootQueryStart = rootQueryStart.Add(query);
                        }
                        break;
                    case ItemType.Word:
                        rootQueryStart = rootQueryStart.Add(new TermQuery(field, value));
                        break;
                    // AND, OR and distance operators are stored on the node holding the left
                    // operand and a fresh node is opened for the right one; NOT opens the fresh
                    // node first, so it marks its right operand. A OR B yields {A, SHOULD} -> {B,
                    // none}, while A NOT B yields {A, none} -> {B, MUST_NOT}.
                    case ItemType.Condition:
                        // Without this extra node a second operator in a row would overwrite the
                        // first one stored on the tail.
                        if (rootQueryStart.Condition != null)
                            rootQueryStart = LinkQuery.GetNew(rootQueryStart);

                        var secendCondition = ParseCondition(itemContainerBase);
                        if (secendCondition?._condition == Occur.MUST_NOT)
                        {
                            rootQueryStart = LinkQuery.GetNew(rootQueryStart);
                            rootQueryStart.Condition = secendCondition;
                        }
                        else
                        {
                            rootQueryStart.Condition = secendCondition;
                            rootQueryStart = LinkQuery.GetNew(rootQueryStart);
                        }
                        break;
                    // Char containers add nothing to the chain.
                    case ItemType.Char:
                        break;
                    default:
                        break;
                }
            }

            //start distance
            var current = rootQuery;
            // Distance operators are folded first, so each SpanQuery is already a single operand
            // when the grouping passes run. The value SpanQueryLink returns is not used; the loop
            // just follows the links it rewrote.
            while (current != null)
            {
                SpanQueryLink(field, current);
                current = current.LinkNext;
            }

            //condition is empty
            EmptyCondition(rootQuery);
            AndCondition(rootQuery);

            current = rootQuery;
            // A node without its own operator takes the operator stored on the node before it,
            // which is how the right operand of A OR B also becomes SHOULD; after one such use the
            // carried value falls back to MUST. Nodes with no query, such as the empty tail left
            // by a trailing operator, are skipped.
            var booleanQuery = new BooleanQuery();
            var currentCondition = Occur.MUST;
            var lastCondition = Occur.MUST;
            while (current != null)
            {
                if (current?.Condition?._condition != null)
                {
                    currentCondition = current.Condition._condition.Value;
                    lastCondition = current.Condition._condition.Value;
                }
                else
                {
                    currentCondition = lastCondition;
                    lastCondition = Occur.MUST;
                }

                if (current.Query != null)
                    booleanQuery.Add(current.Query, currentCondition);

                current = current.LinkNext;
            }

            return booleanQuery;
        }

        /// <summary>
        /// When current carries a distance operator, its query is replaced by a SpanQuery of its
        /// own and the next node's query, the next node is unlinked and its operator taken over. If
        /// that operator is again a distance the method recurses on the same node, so A ~3 B ~2 C
        /// ends as one node holding Span(Span(A, B, 3), C, 2). If either side has no query,
        /// Distance returns null and both nodes stay as they were.
        /// </summary>
        private static LinkQuery SpanQueryLink(string field, LinkQuery current)
        {
            LinkQuery next = current.LinkNext;
            if (current?.Condition != null && current.Condition.IsDistance)
            {
                var spanQuery = Distance(field, current.Query, next.Query, current.Condition);
                if (spanQuery != null)
                {
                    current.Query = spanQuery;
                    current.LinkNext = next.LinkNext;
                    if (next?.Condition != null && next.Condition.IsDistance)
                    {
                        current.Condition = next?.Condition;
                        current.LinkNext = SpanQueryLink(field, current);
                        return current.LinkNext;
                    }
                    else
                    {
                        current.Condition = next.Condition;
                        return current.LinkNext;
                    }
                }
            }

            return next;
        }

        /// <summary>
        /// Collects each run of consecutive nodes that carry no operator and hands it to ChainBreak
        /// when a node with an operator or the end of the chain is reached. Nodes with an operator
        /// never join a run, so in A OR B C only B and C merge, giving A OR (B AND C).
        /// </summary>
        private static void EmptyCondition(LinkQuery start)
        {
            var sql = start;
            List<LinkQuery> group = new();
            LinkQuery prev = start;
            while (sql != null)
            {
                if (sql?.Condition == null)
                {
                    group.Add(sql);
                }
                else
                {
                    // The node with the operator becomes prev because a run that starts after it
                    // must stay linked behind it.
                    ChainBreak(group, prev);
                    prev = sql;
                }

                sql = sql.LinkNext;
            }
            ChainBreak(group, prev);
        }

        /// <summary>
        /// Collects runs joined by AND: a node joins when it carries MUST or when the last node
        /// added did, so the right operand of the last AND is included as well. For A AND B AND C
        /// OR D the chain {A,MUST}{B,MUST}{C,SHOULD}{D} collapses to {+A +B +C, SHOULD}{D}, which
        /// the final loop turns into (A AND B AND C) OR D.
        /// </summary>
        private static void AndCondition(LinkQuery start)
        {
            var sql = start;
            List<LinkQuery> group = new();
            LinkQuery prev = start;
            Occur? defaultCondition = default;
            while (sql != null)
            {
                // defaultCondition holds the operator of the last node added, so a SHOULD node
                // right after an AND is still added but ends the run on the next step.
                if (sql?.Condition?._condition == Occur.MUST || defaultCondition == Occur.MUST)
                {
                    group.Add(sql);
                    defaultCondition = sql?.Condition?._condition;
                    sql = sql.LinkNext;
                    continue;
                }

                // The node that breaks the run belongs to no run and becomes prev, the node any
                // following run must be linked behind.
                ChainBreak(group, prev);
                prev = sql;

                sql = sql.LinkNext;
            }
            ChainBreak(group, prev);
        }

        /// <summary>
        /// Only merges when two or more nodes were collected. It replaces the first node's query with
        /// an all-MUST BooleanQuery of the group, gives it the last node's operator and links past
        /// the last node. The list is always cleared.
        /// </summary>
        private static void ChainBreak(List<LinkQuery> groupList, LinkQuery prev)
        {
            if (groupList.Count > 1)
            {
                var first = groupList.First();
                var last = groupList.Last();

                var blq = new BooleanQuery();
                foreach (var item in groupList)
                {
                    if (item.Query != null)
                    {
                        blq.Add(new BooleanClause(item.Query, Occur.MUST));
                    }
                }

                first.LinkNext = last.LinkNext;
                first.Query = blq;
                first.Condition = last.Condition;
                // first equals prev only when the run begins at the chain head, which both callers
                // pass as the first prev; the head is then rewritten in place, so the head
                // reference GetQuery keeps still reaches the merged node.
                if (first != prev)
                {
                    prev.LinkNext = first;
                }
                else
                {
                    prev.Query = first.Query;
                    prev.LinkNext = last.LinkNext;
                }
            }

            groupList.Clear();
        }
        
        /// <summary>
        /// Called only by the obsolete TryAdd20. When a distance is pending, each side becomes its
        /// single query or a SHOULD BooleanQuery of all its queries, and both are wrapped in a
        /// SpanQuery; distance and bothway are then cleared so the next operator pair does not
        /// reuse them. Without a distance it returns null and TryAdd20 adds plain clauses instead.
        /// </summary>
        private static Query Distance(string field, Indexes.Entities.CallContext callContext)
        {
            if (callContext.distance != null)
            {
                Query leftQuery = null;
                Query rigthQuery = null;
                if (callContext.left.Count == 1)
                {
                    leftQuery = callContext.left.First();
                }
                else
                {
                    var boolQueryLeft = new BooleanQuery();
                    leftQuery = boolQueryLeft;
                    foreach (var item in callContext.left)
                    {
                        boolQueryLeft.Add(item, Occur.SHOULD);
                    }
                }

                if (callContext.rigth.Count == 1)
                {
                    rigthQuery = callContext.rigth.First();
                }
                else
                {
                    var boolQueryRigth = new BooleanQuery();
                    rigthQuery = boolQueryRigth;
                    foreach (var item in callContext.rigth)
                    {
                        boolQueryRigth.Add(item, Occur.SHOULD);
                    }
                }


                var spanQueryObj = new SpanQuery(field, leftQuery, rigthQuery, callContext.distance.Value);
                callContext.bothway = null;
                callContext.distance = null;
                return spanQueryObj;
            }

            return null;
        }

        /// <summary>
        /// Obsolete-path counterpart of ParseCondition(ItemContainerBase) that writes into the
        /// shared CallContext instead of returning a value and sets no backward flag. For NOT with
        /// operands only on the left, it makes the right list current so the negated operand is
        /// collected there. AndNot and non-condition containers leave the context unchanged.
        /// </summary>
        private static void ParseCondition(ItemContainerBase containerBase, Indexes.Entities.CallContext callContext)
        {
            if (containerBase is ConditionContainer conditionContainer)
            {
                switch (conditionContainer.ConditionType)
                {
                    case ConditionType.AndNot:
                        break;
                    case ConditionType.And:
                        callContext.condition = Occur.MUST;
                        break;
                    case ConditionType.Or:
                        callContext.condition = Occur.SHOULD;
                        break;
                    case ConditionType.Not:
                        callContext.condition = Occur.MUST_NOT;

                        if (callContext.left.Any() && callContext.rigth.Any() == false)
                        {
                            callContext.current = callContext.rigth;
                        }
                        break;
                    case ConditionType.WordDistance:
                    case ConditionType.WordDistanceBefore:
                    case ConditionType.ParagraphDistance:
                    case ConditionType.SentenceDistance:
                        if (int.TryParse(conditionContainer.Value.Replace("~", "").Replace("/", "").Replace("\\", ""), out int result))
                        {
                            callContext.distance = result;
                            callContext.bothway = conditionContainer?.ConditionType == ConditionType.WordDistance;
                        }
                        callContext.condition = Occur.MUST;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Maps one operator container onto a new ConditionInfo: AND to MUST, OR to SHOULD, NOT to
        /// MUST_NOT, and the four distance kinds to MUST plus a distance. AndNot, other types and
        /// non-condition containers give an info with no operator, which the final loop in GetQuery
        /// treats like a missing operator; the result is never null.
        /// </summary>
        private static ConditionInfo ParseCondition(ItemContainerBase containerBase)
        {
            var callContext = new ConditionInfo();
            if (containerBase is ConditionContainer conditionContainer)
            {
                switch (conditionContainer.ConditionType)
                {
                    case ConditionType.AndNot:
                        break;
                    case ConditionType.And:
                        callContext._condition = Occur.MUST;
                        break;
                    case ConditionType.Or:
                        callContext._condition = Occur.SHOULD;
                        break;
                    case ConditionType.Not:
                        callContext._condition = Occur.MUST_NOT;
                        break;
                    case ConditionType.WordDistance:
                    case ConditionType.WordDistanceBefore:
                    case ConditionType.ParagraphDistance:
                    case ConditionType.SentenceDistance:
                        // The number is read after removing ~, / and backslash, so a value of ~5
                        // gives a distance of 5; if no integer remains, distance stays unset but
                        // the operator still counts as MUST.
                        if (int.TryParse(conditionContainer.Value.Replace("~", "").Replace("/", "").Replace("\\", ""), out int result))
                        {
                            callContext.distance = result;
                            // bothway is true only for WordDistance and IsBackward only for
                            // WordDistanceBefore; nothing here separates paragraph and sentence
                            // distances from an ordered word distance.
                            callContext.bothway = conditionContainer?.ConditionType == ConditionType.WordDistance;
                            callContext.IsBackward = conditionContainer?.ConditionType == ConditionType.WordDistanceBefore;
                        }
                        callContext._condition = Occur.MUST;
                        break;
                    default:
                        break;
                }
            }
            return callContext;
        }

        /// <summary>
        /// Returns null when either side is missing so the caller leaves the chain untouched. For
        /// WordDistanceBefore the right operand is placed first, and InOrder is true only when
        /// bothway is false, which ParseCondition sets for every distance kind except WordDistance.
        /// </summary>
        private static SpanQuery Distance(string field, Query leftQuery, Query rigthQuery, ConditionInfo info)
        {
            if (leftQuery == null || rigthQuery == null)
            {
                return null;
            }

            var lq = info.IsBackward ? rigthQuery : leftQuery;
            var rq = info.IsBackward ? leftQuery : rigthQuery;

            var spanQueryObj = new SpanQuery(field, lq, rq, info.distance.Value)
            {
                InOrder = info.bothway == false
            };
            return spanQueryObj;
        }
        
        /// <summary>
        /// Operands go into callContext.current, which is either the left or the right list. At
        /// each operator the pending pair is either flushed into the current BooleanQuery and the
        /// accumulator or combined by TryAdd20 under the previous operator, and then the new
        /// operator is recorded. It returns every BooleanQuery it flushed plus the last one, whose
        /// clauses are also copied into query when one is given.
        /// </summary>
        [Obsolete("use GetQuery(this GroupContainer groupContainer, string field)")]
        private static List<Query> GetQuery2(List<ItemContainerBase> itemContainerBases, BooleanQuery query, string field)
        {
            var callContext = new Indexes.Entities.CallContext();
            var rootQuery = query ?? callContext.booleanQuery;
            var current = new BooleanQuery();
            var queryAccumulator = new List<Query>();

            foreach (var itemContainerBase in itemContainerBases)
            {
                var value = itemContainerBase.Value;
                switch (itemContainerBase.ItemType)
                {
                    case ItemType.Group:
                        if (value.StartsWith("\""))
                            callContext.current.Add(new PhraseQuery(field, value));
                        else if (value.StartsWith("'"))
                            callContext.current.Add(new ExPhraseQuery(field, value));
                        else
                        {
                            var query2 = GetQuery2(itemContainerBase.Children, null, field);
                            callContext.current.AddRange(query2);
                        }
                        break;
                    case ItemType.Word:
                        callContext.current.Add(new TermQuery(field, value));
                        break;
                    case ItemType.Condition:
                        var secendCondition = Parse(itemContainerBase);
                        // A flush happens only when an operator is already pending and the new
                        // one's Occur has a lower underlying enum value; the right list then
                        // becomes the left operand of what follows.
                        if (callContext.condition != null && secendCondition != null &&
                            callContext.condition.Value > secendCondition.GetValueOrDefault())
                        {
                            if (current.Clauses.Any())
                            {
                                rootQuery?.Add(current, callContext.condition.Value);
                                queryAccumulator.Add(current);
                                current = new BooleanQuery();
                            }
                            else if (callContext.left.FastAny())
                            {
                                foreach (var item in callContext.left)
                                    current.Add(item, callContext.condition.Value);

                                rootQuery?.Add(current, callContext.condition.Value);
                                queryAccumulator.Add(current);
                                current = new BooleanQuery();
                            }

                            callContext.left = callContext.rigth;
                            callContext.rigth = new();
                            callContext.current = callContext.rigth;
                        }
                        else
                        {
                            TryAdd20(field, callContext, current, callContext.condition);
                        }

                        // Before the first operator nothing is pending, so a fresh right list
                        // becomes current for the operand after this operator.
                        if (callContext.condition == null)
                        {
                            callContext.rigth = new();
                            callContext.current = callContext.rigth;
                        }

                        ParseCondition(itemContainerBase, callContext);
                        break;
                    case ItemType.Char:
                        break;
                    default:
                        break;
                }
            }

            // Computed before TryAdd20, which replaces the right list when it combines a pair, to
            // know whether a final pair was still pending.
            var tryAdd = callContext.left.FastAny() && callContext.rigth.FastAny();
            var rootQuery2 = query ?? current;
            TryAdd20(field, callContext, rootQuery2, callContext.condition);

            // When no final pair was pending, leftover left operands are added unless already
            // present, with the pending operator or SHOULD if none was seen.
            if (tryAdd == false && callContext.left.Any())
            {
                foreach (var item in callContext.left)
                {
                    if (!rootQuery2.Clauses.Any(x => x.Query == item))
                    {
                        rootQuery2.Add(item, callContext.condition ?? Occur.SHOULD);
                    }
                }
            }

            if (current.Clauses.Any())
            {
                if (queryAccumulator.All(x => x != current))
                    queryAccumulator.Add(current);

                foreach (var item in current.Clauses)
                {
                    query?.Add(item);
                }
            }

            return queryAccumulator;
        }

        /// <summary>
        /// Does nothing unless both sides hold queries and an operator is pending. With a distance
        /// pending, the SpanQuery of both sides is added to current and current itself becomes the
        /// sole left operand, so the next operator chains onto the whole group. Otherwise each
        /// side's queries are added unless current already has a clause holding that query, and the
        /// right list becomes the new left.
        /// </summary>
        [Obsolete("use GetQuery(this GroupContainer groupContainer, string field)")]
        private static void TryAdd20(string field, Indexes.Entities.CallContext callContext, BooleanQuery current, Occur? condition)
        {
            if (!(callContext.left.Any() && callContext.rigth.Any() && condition != null))
            {
                return;
            }

            var logicQuery = Distance(field, callContext);
            var keyCondition = condition;

            if (logicQuery == null)
            {
                foreach (var left in callContext.left)
                {
                    if (!current.Clauses.All(x => x.Query != left))
                    {
                        continue;
                    }

                    // Under NOT the left operands are added as MUST, so only the right side is
                    // negated.
                    if (keyCondition.Value == Occur.MUST_NOT)
                        current.Clauses.Add(new BooleanClause(left, Occur.MUST));
                    else
                        current.Clauses.Add(new BooleanClause(left, keyCondition.Value));
                }

                foreach (var left in callContext.rigth)
                {
                    if (!current.Clauses.All(x => x.Query != left))
                    {
                        continue;
                    }

                    current.Clauses.Add(new BooleanClause(left, keyCondition.Value));
                }

                callContext.left = callContext.rigth;
                callContext.rigth = new();
                callContext.current = callContext.rigth;
                return;
            }

            current.Add(logicQuery, keyCondition.Value);
            callContext.left = new List<Query>() { current };
            callContext.rigth = new();
            callContext.current = callContext.rigth;
        }

        /// <summary>
        /// Returns only the Occur for an operator container, with the same mapping as
        /// ParseCondition but without distance data; AndNot, other types and non-condition
        /// containers give null.
        /// </summary>
        internal static Occur? Parse(ItemContainerBase containerBase)
        {
            if (containerBase is ConditionContainer conditionContainer)
            {
                switch (conditionContainer.ConditionType)
                {
                    case ConditionType.AndNot:
                        break;
                    case ConditionType.And:
                        return Occur.MUST;
                    case ConditionType.Or:
                        return Occur.SHOULD;
                    case ConditionType.Not:
                        return Occur.MUST_NOT;
                    case ConditionType.WordDistance:
                    case ConditionType.WordDistanceBefore:
                    case ConditionType.ParagraphDistance:
                    case ConditionType.SentenceDistance:
                        return Occur.MUST;
                    default:
                        break;
                }
            }

            return default;
        }
    }
}
