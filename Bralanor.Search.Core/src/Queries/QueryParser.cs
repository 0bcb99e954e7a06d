/*
 * Turns a free-text search query into a tree of containers rooted in one group. Whitespace runs
 * are collapsed, one regex splits the text into tokens, and a recursive walk over the match list
 * attaches each token as a group, char, word or condition node. The walk shares a single match
 * index: each nested call returns the index of the last match it handled, and the caller's loop
 * steps past it. AddNew decides whether a node may sit under the current parent, and a refusal
 * unwinds one level so the enclosing call reads the token again. A "name:" token changes the field
 * stamped on the nodes that follow.
 */
using Bralanor.Search.Core.Queries.Containers;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Queries
{
    internal sealed class QueryParser : IQueryParser
    {
        /// <summary>
        /// Alternatives are tried left to right at each position, so their order matters. A lone
        /// hyphen is taken by the bare [-] branch before the word branch, so "-foo" becomes "-"
        /// then "foo". "foo-bar" stays one word because the word class allows inner hyphens.
        /// Distance tokens such as "~3" match whole, so they reach the default branch rather than
        /// the "~" case.
        /// </summary>
        private static readonly Regex FindAllSpecialRegex = new Regex(@"(?'field'[\w\d]+:)|(?'distance'[~/\\]+\d+)|([-])|(?'samematch'\'[^\']+\')|(?'iteration'""[^""]+"")|(?'word'[\w\d\?\*-]+)|(?'boolean'[&|])|(?'group'[\(\)])");

        /// <summary>
        /// The field argument is the default field for nodes until a "name:" token replaces it. An
        /// empty query produces no matches, so the root gets no tokens added.
        /// </summary>
        public GroupContainer Parse(string query, string field)
        {
            // Match indexes refer to this collapsed string, and Add cuts every node's Value from
            // the same string, so both must be the normalized text.
            string normalizedQuery = Regex.Replace(query, @"\s+", " ");
            GroupContainer context = new GroupContainer(0, normalizedQuery.Length, normalizedQuery, "MAIN");
            MatchCollection mathes = FindAllSpecialRegex.Matches(normalizedQuery);
            Parse(normalizedQuery, field, 0, mathes, context);
            return context;
        }

        /// <summary>
        /// Reads matches from index onward into context and returns the index of the last match
        /// this level handled. Returning i - 1 instead hands the current match back, so after the
        /// caller's i++ it is read again in the caller's context. A null context returns index
        /// unchanged.
        /// </summary>
        private static int Parse(string query, string field, int index, MatchCollection mathes, ItemContainerBase context)
        {
            if (context == null)
            {
                return index;
            }

            // for parse - need copy index not linked
            int i = index;
            for (; i < mathes.Count; i++)
            {
                Match math = mathes[i];
                ItemContainerBase item = null;

                // Keyword matching is case-insensitive. "and", "And" and "AND" all come from the
                // word branch and become an And condition once upper-cased here.
                switch (math.Value.ToUpper())
                {
                    case "(":
                        item = AddNew<GroupContainer>(query, context, math, field);

                        if (item == null)
                            return i - 1;

                        // The opening bracket becomes the group's first child. The nested call
                        // fills the group until its ")" and returns that match's index, so this
                        // loop resumes after the closing bracket.
                        _ = AddNew<CharContainer>(query, item, math, field);
                        i = Parse(query, field, i + 1, mathes, item);
                        break;
                    case ")":
                        // The closing bracket is stored in the group it closes and ends this
                        // level. If the current context refuses it, as a condition does, the
                        // bracket is handed back to the enclosing call.
                        if (AddNew<CharContainer>(query, context, math, field) == null)
                            return i - 1;
                        return i;
                    case "AND":
                    case "&":
                        item = AddNew(query, context, math, ConditionType.And, field);
                        break;
                    case "OR":
                    case "|":
                        item = AddNew(query, context, math, ConditionType.Or, field);
                        break;
                    case "NOT":
                    case "-":
                    case "~":
                        item = AddNew(query, context, math, ConditionType.Not, field);
                        break;
                    case "\"":
                        // Add copies the opening quote's text into the group's Value, so a group
                        // whose Value is a quote is an open phrase. Another quote therefore closes
                        // it instead of nesting a new phrase.
                        if (context.ItemType == ItemType.Group && context.Value == "\"")
                        {
                            _ = AddNew<CharContainer>(query, context, math, field);
                            return i;
                        }

                        item = AddNew<GroupContainer>(query, context, math, field);
                        _ = AddNew<CharContainer>(query, item, math, field);
                        i = Parse(query, field, i + 1, mathes, item);
                        break;
                    case "!":
                        item = AddNew(query, context, math, ConditionType.WordForm, field);
                        break;
                    case "AFTER":
                        item = AddNew(query, context, math, ConditionType.After, field);
                        break;
                    case "BEFORE":
                        item = AddNew(query, context, math, ConditionType.Before, field);
                        break;
                    case "GT":
                        item = AddNew(query, context, math, ConditionType.Gt, field);
                        // AddNew lets a Gt or Lt condition hold only other conditions. So in "GT
                        // 5" the word "5" is refused inside the nested call, which returns the
                        // index before it. The loop then reads "5" again here and attaches it to
                        // this context.
                        i = Parse(query, field, i + 1, mathes, item);
                        break;
                    case "LT":
                        item = AddNew(query, context, math, ConditionType.Lt, field);
                        i = Parse(query, field, i + 1, mathes, item);
                        break;
                    case " ":
                        item = AddNew(query, context, math, ConditionType.WhiteSpace, field);
                        break;
                    default:
                        if (math.Groups["field"].Success)
                        {
                            // [..^1] drops the trailing colon, so "title:" sets field to "title".
                            // continue skips the null check because no node is created. The new
                            // field applies to later tokens at this level and to nested calls
                            // started after it. It does not reach the caller once this level
                            // returns.
                            field = math.Value[..^1];
                            continue;
                        }
                        else if (math.Groups["distance"].Success)
                        {
                            // Only the first character picks the direction, so exactly one of the
                            // three branches runs for a token.
                            if (math.Value.StartsWith('~'))
                            {
                                item = AddNew(query, context, math, ConditionType.WordDistance, field);
                            }

                            if (math.Value.StartsWith('\\'))
                            {
                                item = AddNew(query, context, math, ConditionType.WordDistanceBefore, field);
                            }

                            if (math.Value.StartsWith('/'))
                            {
                                item = AddNew(query, context, math, ConditionType.WordDistanceAfter, field);
                            }
                        }
                        else if (math.Groups["samematch"].Success)
                        {
                            // Quoted text becomes one group whose Value is the whole span, quotes
                            // included. Its contents are not parsed further.
                            item = AddNew<GroupContainer>(query, context, math, field);
                        }
                        else if (math.Groups["iteration"].Success)
                        {
                            item = AddNew<GroupContainer>(query, context, math, field);
                        }
                        else
                        {
                            // Everything else becomes a word, including tokens containing ?, * or
                            // inner hyphens.
                            item = AddNew<WordContainer>(query, context, math, field);
                        }
                        break;
                }

                // A null item ends this level, which is how a word following a GT/LT condition
                // leaves that condition's nested call.
                if (item == null)
                    return i - 1;
            }

            return i;
        }

        /// <summary>
        /// ConditionType is set only after AddNew has accepted the node. AddNew's checks therefore
        /// look at the parent's condition type, never at the new node's.
        /// </summary>
        private static ConditionContainer AddNew(string query, ItemContainerBase parent, Match math, ConditionType type, string field)
        {
            ConditionContainer result = AddNew<ConditionContainer>(query, parent, math, field);
            if (result != null)
            {
                result.ConditionType = type;
            }

            return result;
        }

        /// <summary>
        /// Non-condition parents accept any node. A condition of any type other than WhiteSpace or
        /// OrWhiteSpace accepts only conditions; for anything else it returns null, which the
        /// parser reads as the end of that level. Under a whitespace condition, a child whose
        /// runtime type is exactly ItemContainerBase triggers a different path, and derived
        /// containers do not count. The node is then attached to the grandparent and null is still
        /// returned.
        /// </summary>
        private static TValue AddNew<TValue>(string query, ItemContainerBase parent, Match math, string field) where TValue : ItemContainerBase, new()
        {
            if (parent is ConditionContainer child)
            {
                switch (child.ConditionType)
                {
                    case ConditionType.WhiteSpace:
                    case ConditionType.OrWhiteSpace:
                        if (parent.Children.Exists(x => x.GetType() == typeof(ItemContainerBase)))
                        {
                            _ = Add<TValue>(query, parent.Parent, math, field);
                            return null;
                        }
                        break;
                    default:
                        if (typeof(TValue) != typeof(ConditionContainer))
                        {
                            return null;
                        }

                        break;
                }
            }

            return Add<TValue>(query, parent, math, field);
        }

        /// <summary>
        /// EndIndex receives the match length, not an end offset, so Substring(StartIndex,
        /// EndIndex) yields exactly the matched text. A "(" at index 2 gives StartIndex 2, EndIndex
        /// 1 and Value "(". With a null parent the node is returned but attached nowhere.
        /// </summary>
        private static TValue Add<TValue>(string query, ItemContainerBase parent, Match math, string field) where TValue : ItemContainerBase, new()
        {
            TValue item = new TValue
            {
                Parent = parent,
                StartIndex = math.Index,
                EndIndex = math.Length,
                Field = field
            };
            item.Value = query.Substring(item.StartIndex, item.EndIndex);

            parent?.Children.Add(item);

            return item;
        }
    }
}
