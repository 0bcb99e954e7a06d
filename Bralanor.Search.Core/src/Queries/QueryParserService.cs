/*
 * Parses a search query into a container tree and renders a tree back into query text, with
 * caller-supplied replacements for conditions. Parse collapses whitespace, tokenizes with one
 * regex and walks the matches recursively; each nested call returns the shared match index to its
 * caller. GetQuery walks a tree depth-first: it copies chars, formats words and maps each
 * condition through a dictionary keyed by ConditionType. This tokenizer yields spaces, lone
 * quotes, "!" and "." as separate tokens, so spaces become WhiteSpace conditions in the tree.
 */
using Bralanor.Search.Core.Queries.Containers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Queries
{
    internal class QueryParserService : IQueryParserService
    {
        /// <summary>
        /// Alternatives are tried in order at each position. First come distance tokens ("/3",
        /// "within 3", "\3", "~3"), then words with an inner -, ., * or ? (such as "foo-bar" or
        /// "te*"), then single punctuation or space characters, then plain words. "~3" is one token
        /// while a lone "~" reaches the Not case. "-foo" splits into "-" and "foo" because the
        /// hyphenated-word branch needs word characters before the symbol.
        /// </summary>
        private static readonly Regex FindAllSpecialRegex = new Regex(@"((?'within'\/|within )\d+|(?'before'\\\d+)|(?'bothway'~\d+))|(\w+[-\.\*\?]\w*)|(\s|!|\.|-|&|\||~|\(|\)|\||"")|(\w+)");

        /// <summary>
        /// parse query
        /// get groups and words, exceptions
        /// min group = main
        /// </summary>
        public GroupContainer Parse(string query)
        {
            // Node values are cut from this collapsed string with the match indexes, so both must
            // come from the same text.
            var normalizedQuery = Regex.Replace(query, @"\s+", " ");
            var context = new GroupContainer(0, normalizedQuery.Length, normalizedQuery, "MAIN");
            var mathes = FindAllSpecialRegex.Matches(normalizedQuery);
            Parse(normalizedQuery, 0, mathes, context);
            return context;
        }

        /// <summary>
        /// Passes "{0}" as the word format, which leaves words unchanged, and "({0})" as the group
        /// format.
        /// </summary>
        public StringBuilder GetQuery(string query, Dictionary<ConditionType, Func<string, string>> replacementDictionary)
        {
            return GetQuery(query, replacementDictionary, "{0}", "({0})");
        }

        /// <summary>
        /// The text is parsed first, so rendering works from the query with whitespace runs already
        /// collapsed.
        /// </summary>
        public StringBuilder GetQuery(string query, Dictionary<ConditionType, Func<string, string>> replacementDictionary, string wordFormat, string groupFormat)
        {
            var queryContainer = Parse(query);
            return GetQuery(queryContainer, replacementDictionary, wordFormat, groupFormat);
        }

        public StringBuilder GetQuery(ItemContainerBase queryContainer, Dictionary<ConditionType, Func<string, string>> replacementDictionary)
        {
            return GetQuery(queryContainer, replacementDictionary, "{0}", "({0})");
        }

        /// <summary>
        /// Rebuilds text from the node's children in order, never from the node's own Value. Char
        /// items are copied verbatim and words go through string.Format with wordFormat. Groups
        /// recurse with the same arguments. Conditions are replaced by the delegate registered for
        /// their ConditionType, which receives the token text. A type with no entry adds nothing.
        /// With only And mapped, the two spaces in "a &amp; b", parsed as WhiteSpace conditions,
        /// drop out and only the mapped "&amp;" contributes text.
        /// </summary>
        public StringBuilder GetQuery(ItemContainerBase queryContainer, Dictionary<ConditionType, Func<string, string>> replacementDictionary, string wordFormat, string groupFormat)
        {
            var result = new StringBuilder();
            foreach (var container in queryContainer.Children)
            {
                switch (container.ItemType)
                {
                    case ItemType.Char:
                        result.Append(container.Value);
                        break;
                    case ItemType.Word:
                        result.AppendFormat(wordFormat, container.Value);
                        break;
                    case ItemType.Group:
                        result.Append(GetQuery(container, replacementDictionary, wordFormat, groupFormat));
                        break;
                    case ItemType.Condition:
                        var child = container as ConditionContainer;
                        // A Condition item that is not a ConditionContainer adds nothing, just
                        // like an unmapped condition type.
                        if (child != null && replacementDictionary.ContainsKey(child.ConditionType))
                        {
                            var conditionValue = replacementDictionary[child.ConditionType].Invoke(container.Value);
                            result.Append(conditionValue);
                        }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the index of the last match this level handled, and the caller's loop increments
        /// past it. Returning i - 1 hands the current match back for the caller to read again. A
        /// null context returns index unchanged.
        /// </summary>
        private static int Parse(string query, int index, MatchCollection mathes, ItemContainerBase context)
        {
            if (context == null) return index;

            // for parse - need copy index not linked
            var i = index;
            for (; i < mathes.Count; i++)
            {
                var math = mathes[i];
                ItemContainerBase item = null;

                switch (math.Value.ToUpper())
                {
                    case "(":
                        item = AddNew<GroupContainer>(query, context, math);

                        if (item == null) return i - 1;

                        // The "(" becomes the group's first child. The nested call runs until the
                        // matching ")" and returns that match's index.
                        AddNew<CharContainer>(query, item, math);
                        i = Parse(query, i + 1, mathes, item);
                        break;
                    case ")":
                        // The bracket is stored in the group it closes. If the context refuses it,
                        // the bracket is handed back to the enclosing level instead.
                        if (AddNew<CharContainer>(query, context, math) == null) return i - 1;
                        return i;
                    case "AND":
                    case "&":
                        item = AddNew(query, context, math, ConditionType.And);
                        break;
                    case "OR":
                    case "|":
                        item = AddNew(query, context, math, ConditionType.Or);
                        break;
                    case "NOT":
                    case "-":
                    case "~":
                        item = AddNew(query, context, math, ConditionType.Not);
                        break;
                    case "\"":
                        // Add copies the opening quote into the group's Value, so a quote met
                        // while inside such a group closes the phrase. It is stored as the group's
                        // last char and this level ends.
                        if (context.ItemType == ItemType.Group && context.Value == "\"")
                        {
                            AddNew<CharContainer>(query, context, math);
                            return i;
                        }
                        item = AddNew<GroupContainer>(query, context, math);
                        if (item == null) return i - 1;
                        AddNew<CharContainer>(query, item, math);
                        i = Parse(query, i + 1, mathes, item);
                        break;
                    case "!":
                        item = AddNew(query, context, math, ConditionType.WordForm);
                        break;
                    case "AFTER":
                        item = AddNew(query, context, math, ConditionType.After);
                        break;
                    case "BEFORE":
                        item = AddNew(query, context, math, ConditionType.Before);
                        break;
                    case "GT":
                        item = AddNew(query, context, math, ConditionType.Gt);
                        // Inside the Gt condition only conditions are accepted. For "GT 5" the
                        // space becomes a WhiteSpace condition under Gt, then the word "5" is
                        // refused and handed back, landing in the enclosing context.
                        i = Parse(query, i + 1, mathes, item);
                        break;
                    case "LT":
                        item = AddNew(query, context, math, ConditionType.Lt);
                        i = Parse(query, i + 1, mathes, item);
                        break;
                    case " ":
                        item = AddNew(query, context, math, ConditionType.WhiteSpace);
                        break;
                    default:
                        // Distance tokens carry digits, so no keyword case matches them and they
                        // arrive here. The "within" group covers both "/n" and "within n".
                        if (math.Groups["within"].Success)
                            item = AddNew(query, context, math, ConditionType.WordDistance);
                        else if (math.Groups["before"].Success)
                            item = AddNew(query, context, math, ConditionType.WordDistanceBefore);
                        else if (math.Groups["bothway"].Success)
                            item = AddNew(query, context, math, ConditionType.WordDistanceBothWay);
                        else
                        {
                            item = AddNew<WordContainer>(query, context, math);
                            // A refused word returns i - 1 so the enclosing level places it.
                            if (item == null) return i - 1;
                        }
                        break;
                }

                // Here a null item can only be a condition refused under a whitespace condition,
                // and AddNew has already attached it to the grandparent. Returning i therefore
                // treats the match as consumed.
                if (item == null) return i;
            }

            return i;
        }

        /// <summary>
        /// The type is assigned after placement, so AddNew's checks look at the parent's condition
        /// type rather than the new node's.
        /// </summary>
        private static ConditionContainer AddNew(string query, ItemContainerBase parent, Match math, ConditionType type)
        {
            var result = AddNew<ConditionContainer>(query, parent, math);
            if (result != null)
                result.ConditionType = type;
            return result;
        }

        /// <summary>
        /// A non-condition parent takes any node, and a condition other than WhiteSpace or
        /// OrWhiteSpace takes only conditions. Under a whitespace condition, a child of exactly
        /// type ItemContainerBase sends the node to the grandparent, and null is returned anyway.
        /// </summary>
        private static TValue AddNew<TValue>(string query, ItemContainerBase parent, Match math) where TValue : ItemContainerBase, new()
        {
            if (parent is ConditionContainer child)
            {
                switch (child.ConditionType)
                {
                    case ConditionType.WhiteSpace:
                    case ConditionType.OrWhiteSpace:
                        if (parent.Children.Exists(x => x.GetType() == typeof(ItemContainerBase)))
                        {
                            Add<TValue>(query, parent.Parent, math);
                            return null;
                        }
                        break;
                    default:
                        if (typeof(TValue) != typeof(ConditionContainer))
                            return null;
                        break;
                }
            }

            return Add<TValue>(query, parent, math);
        }

        /// <summary>
        /// EndIndex holds the match length, so the substring is exactly the matched token; a "~3"
        /// at index 4 gives StartIndex 4, EndIndex 2 and Value "~3". Unlike the field-aware parser,
        /// no Field is set here.
        /// </summary>
        private static TValue Add<TValue>(string query, ItemContainerBase parent, Match math) where TValue : ItemContainerBase, new()
        {
            var item = new TValue();
            item.Parent = parent;
            item.StartIndex = math.Index;
            item.EndIndex = math.Length;
            item.Value = query.Substring(item.StartIndex, item.EndIndex);

            if (parent != null)
                parent.Children.Add(item);

            return item;
        }
    }
}
