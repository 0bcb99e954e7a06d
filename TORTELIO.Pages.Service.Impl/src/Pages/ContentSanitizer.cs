/*
 * Cleans user-supplied page content held in a JSON tree, rewriting string values in place
 * according to their key and shape. SanitizeContent walks objects and arrays. Values under href,
 * src, url or action keys get scheme filtering. Other strings containing both '<' and '>' are
 * reparsed as HTML, and the rest have javascript: sequences stripped. SanitizeHtml works in two
 * passes. CopySafe first rebuilds the markup into a fresh document from the static Safelist,
 * re-encoding text and attributes and filtering style. A second pass then removes unapproved
 * iframes, on* attributes and URL attributes with disallowed schemes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Impl.Pages
{
    internal static class ContentSanitizer
    {
        /// <summary>
        /// Matches "javascript:" anywhere in a string, ignoring case, with ASCII whitespace allowed
        /// before and between the letters, so "java\tscript:" also matches.
        /// </summary>
        private static readonly Regex JavascriptUrl = new(
            @"[ \t\n\x0B\f\r]*j[ \t\n\x0B\f\r]*a[ \t\n\x0B\f\r]*v[ \t\n\x0B\f\r]*a[ \t\n\x0B\f\r]*s[ \t\n\x0B\f\r]*c[ \t\n\x0B\f\r]*r[ \t\n\x0B\f\r]*i[ \t\n\x0B\f\r]*p[ \t\n\x0B\f\r]*t[ \t\n\x0B\f\r]*:",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex EventHandlerAttribute = new("^on[a-z]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Any data-* attribute name matching this passes CopySafe on an allowed tag, even when the
        /// tag's own attribute set omits it.
        /// </summary>
        private static readonly Regex DataAttribute = new("^data-[a-z0-9_.:-]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Splits an https URL into authority, optional path, query and fragment groups;
        /// IsAllowedVideoEmbed is its only user.
        /// </summary>
        private static readonly Regex VideoUrl = new("^https://(?<authority>[^/?#]*)(?<path>/[^?#]*)?(?:\\?(?<query>[^#]*))?(?<fragment>#.*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Elements outside the safelist are normally unwrapped, but for these tags the whole
        /// content is dropped.
        /// </summary>
        private static readonly HashSet<string> RawTextTags = new(StringComparer.Ordinal) { "script", "style" };
        /// <summary>
        /// Case-sensitive, but SanitizeStyle lowercases the property name before testing it.
        /// </summary>
        private static readonly Regex StyleProperty = new("^[a-z-]{1,40}$", RegexOptions.CultureInvariant);
        private static readonly HashSet<string> BlockedStyleProperties = new(StringComparer.Ordinal)
        {
            "position", "z-index", "inset", "top", "left", "right", "bottom", "behavior", "-moz-binding", "content", "pointer-events"
        };
        /// <summary>
        /// Checked as substrings of the lowercased declaration value; any hit drops the whole
        /// declaration.
        /// </summary>
        private static readonly string[] BlockedStyleValues = { "expression", "url(", "javascript", "vbscript", "@import", "\\", "/*" };
        /// <summary>
        /// Checked on every element in the second pass of SanitizeHtml, not only on the tags that
        /// allow them.
        /// </summary>
        private static readonly string[] UrlAttributes = { "href", "src", "action", "formaction", "xlink:href" };
        /// <summary>
        /// Maps lowercase tag names to their allowed lowercase attribute names; it is built once
        /// when the type is initialized.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Safelist = BuildSafelist();

        /// <summary>
        /// Mutates the given object in place and returns the same instance; null is returned as
        /// null.
        /// </summary>
        public static JObject SanitizeContent(JObject content)
        {
            if (content is not null)
            {
                SanitizeObject(content);
            }

            return content;
        }

        public static string SanitizeHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            var input = new HtmlDocument { OptionOutputOriginalCase = false };
            input.LoadHtml(html);
            var output = new HtmlDocument();
            // The copy must come first: the second pass relies on the output holding only
            // safelisted elements, with attribute values already entity-encoded.
            CopySafe(input.DocumentNode, output.DocumentNode, output);

            // The element list is a snapshot, so removing nodes inside the loop does not disturb
            // the enumeration.
            foreach (var node in output.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).ToList())
            {
                // An iframe with no src attribute gets null here and is removed as well.
                if (node.Name == "iframe" && !IsAllowedVideoEmbed(node.GetAttributeValue("src", null)))
                {
                    node.Remove();
                    continue;
                }

                foreach (var attribute in node.Attributes.ToList())
                {
                    var name = attribute.Name.ToLowerInvariant();
                    if (EventHandlerAttribute.IsMatch(name))
                    {
                        node.Attributes.Remove(attribute);
                    }
                }

                foreach (var attributeName in UrlAttributes)
                {
                    var attribute = node.Attributes[attributeName];
                    if (attribute is null)
                    {
                        continue;
                    }

                    // CopySafe stored values entity-encoded, so they are decoded again before the
                    // scheme check.
                    var value = HtmlEntity.DeEntitize(attribute.Value);
                    if (!IsSafeUrlValue(node.Name, attributeName, value))
                    {
                        node.Attributes.Remove(attribute);
                    }
                }
            }

            return output.DocumentNode.InnerHtml;
        }

        /// <summary>
        /// Recurses through nested objects and arrays; numbers, booleans and nulls are left
        /// untouched. Property names go to SanitizeString so URL keys get their own rules.
        /// </summary>
        private static void SanitizeObject(JObject obj)
        {
            foreach (var property in obj.Properties().ToList())
            {
                switch (property.Value)
                {
                    case JValue { Type: JTokenType.String } value:
                        property.Value = SanitizeString(property.Name, value.Value<string>());
                        break;
                    case JObject nested:
                        SanitizeObject(nested);
                        break;
                    case JArray array:
                        SanitizeArray(array);
                        break;
                }
            }
        }

        /// <summary>
        /// Array strings get a null key, so they never take the URL-key route; they are treated as
        /// HTML or plain text instead.
        /// </summary>
        private static void SanitizeArray(JArray array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                switch (array[i])
                {
                    case JValue { Type: JTokenType.String } value:
                        array[i] = SanitizeString(null, value.Value<string>());
                        break;
                    case JObject nested:
                        SanitizeObject(nested);
                        break;
                    case JArray nested:
                        SanitizeArray(nested);
                        break;
                }
            }
        }

        /// <summary>
        /// Picks one of three routes: URL keys (href, src, url, action, case-insensitive),
        /// HTML-looking text, or plain text.
        /// </summary>
        private static string SanitizeString(string key, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (key is not null && (Is(key, "href") || Is(key, "src") || Is(key, "url") || Is(key, "action")))
            {
                // A javascript: sequence anywhere in a URL value blanks the whole value rather
                // than stripping it.
                if (JavascriptUrl.IsMatch(value))
                {
                    return string.Empty;
                }

                var normalized = value.Trim();
                // data: is kept only under a src key and only for non-SVG image types.
                // "data:image/png;base64,..." under src is returned unchanged, under href it
                // becomes empty, and "data:image/svg+xml,..." becomes empty everywhere.
                if (normalized.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    var safeImage = Is(key, "src")
                        && normalized.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                        && !normalized.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase);
                    return safeImage ? value : string.Empty;
                }

                // Any other URL value, including http, https and relative ones, is returned
                // untrimmed and unchanged.
                return value;
            }

            // Both characters anywhere in the value send it through the full HTML rebuild, even
            // when they are not adjacent.
            if (value.Contains('<', StringComparison.Ordinal) && value.Contains('>', StringComparison.Ordinal))
            {
                return SanitizeHtml(value);
            }

            // A single Replace can join leftover text into a new match. "javajavascript:script:"
            // becomes "javascript:" after one pass and "" after the second, so the loop repeats
            // until nothing matches.
            while (JavascriptUrl.IsMatch(value))
            {
                value = JavascriptUrl.Replace(value, string.Empty);
            }

            return value;
        }

        /// <summary>
        /// Copies allowed nodes from source into destination recursively. Only element and text
        /// nodes are copied, so comments and other node types are dropped.
        /// </summary>
        private static void CopySafe(HtmlNode source, HtmlNode destination, HtmlDocument output)
        {
            foreach (var child in source.ChildNodes)
            {
                switch (child.NodeType)
                {
                    case HtmlNodeType.Element:
                        var name = child.Name.ToLowerInvariant();
                        if (!Safelist.TryGetValue(name, out var allowedAttributes))
                        {
                            if (!RawTextTags.Contains(name))
                            {
                                // An unlisted element's children are hoisted into the current
                                // destination, so "<font>hi</font>" becomes "hi".
                                CopySafe(child, destination, output);
                            }

                            continue;
                        }

                        var clone = output.CreateElement(name);
                        foreach (var attribute in child.Attributes)
                        {
                            var attributeName = attribute.Name.ToLowerInvariant();
                            // Attribute names are lowercased before lookup, matching the lowercase
                            // entries stored by BuildSafelist.
                            if (!allowedAttributes.Contains(attributeName) && !DataAttribute.IsMatch(attributeName))
                            {
                                continue;
                            }

                            // An iframe src that does not start with https: after decoding and
                            // trimming is never copied. The second pass then removes that iframe
                            // because it has no src.
                            if (name == "iframe" && attributeName == "src" &&
                                !HtmlEntity.DeEntitize(attribute.Value ?? string.Empty).Trim().StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Decoding here and encoding at the Add call normalizes whatever
                            // entities the input used.
                            var value = HtmlEntity.DeEntitize(attribute.Value ?? string.Empty);
                            if (attributeName == "style")
                            {
                                // If no declaration survives, the style attribute is omitted
                                // rather than written empty.
                                value = SanitizeStyle(value);
                                if (value.Length == 0)
                                {
                                    continue;
                                }
                            }

                            clone.Attributes.Add(attributeName, EncodeAttribute(value));
                        }

                        destination.AppendChild(clone);
                        CopySafe(child, clone, output);
                        break;
                    case HtmlNodeType.Text:
                        // The text is decoded, then only &, < and > are re-escaped, so any markup
                        // in text nodes comes out as literal text.
                        var text = ((HtmlTextNode)child).Text;
                        destination.AppendChild(output.CreateTextNode(EncodeText(HtmlEntity.DeEntitize(text))));
                        break;
                }
            }
        }

        /// <summary>
        /// Splits on every ';' and keeps only declarations whose name and value pass the filters.
        /// "color: red; position: fixed; background: url(x)" yields "color: red". Null yields "",
        /// and the result carries no trailing semicolon.
        /// </summary>
        internal static string SanitizeStyle(string style)
        {
            var declarations = new List<string>();
            foreach (var rawDeclaration in (style ?? string.Empty).Split(';'))
            {
                var separator = rawDeclaration.IndexOf(':', StringComparison.Ordinal);
                // Skips segments with no colon or an empty name; a value keeps everything after
                // the first colon.
                if (separator <= 0)
                {
                    continue;
                }

                var property = rawDeclaration.Substring(0, separator).Trim().ToLowerInvariant();
                var value = rawDeclaration[(separator + 1)..].Trim();
                if (!StyleProperty.IsMatch(property) || BlockedStyleProperties.Contains(property) || value.Length == 0)
                {
                    continue;
                }

                // Lowercased only for matching; the original casing of the value is written to the
                // output.
                var normalizedValue = value.ToLowerInvariant();
                if (BlockedStyleValues.Any(blocked => normalizedValue.Contains(blocked, StringComparison.Ordinal)) || value.IndexOfAny(new[] { '<', '>', '"' }) >= 0)
                {
                    continue;
                }

                declarations.Add(property + ": " + value);
            }

            return string.Join("; ", declarations);
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities produced by the later replacements are not
        /// escaped twice.
        /// </summary>
        private static string EncodeText(string text)
            => text.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);

        private static string EncodeAttribute(string value)
            => EncodeText(value).Replace("\"", "&quot;", StringComparison.Ordinal).Replace("'", "&#39;", StringComparison.Ordinal);

        /// <summary>
        /// Accepts only exact host and path shapes for three video hosts. It rejects any whitespace
        /// or control character, any fragment, and authorities carrying '@' or a port.
        /// </summary>
        private static bool IsAllowedVideoEmbed(string raw)
        {
            if (raw is null)
            {
                return false;
            }

            raw = HtmlEntity.DeEntitize(raw);
            // Whitespace or control characters anywhere in the decoded URL reject it, not just at
            // the ends.
            if (raw != raw.Trim() || raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            {
                return false;
            }

            var match = VideoUrl.Match(raw);
            if (!match.Success || match.Groups["fragment"].Success)
            {
                return false;
            }

            var authority = match.Groups["authority"].Value;
            if (authority.Length == 0 || authority.Contains('@', StringComparison.Ordinal) || authority.Contains(':', StringComparison.Ordinal))
            {
                return false;
            }

            var host = authority.ToLowerInvariant();
            var path = match.Groups["path"].Success ? match.Groups["path"].Value : string.Empty;
            // A bare trailing '?' still gives a successful, empty query group, so
            // "…/embed/abc123?" counts as having a query and is rejected for YouTube.
            var query = match.Groups["query"].Success ? match.Groups["query"].Value : null;
            return host switch
            {
                "www.youtube-nocookie.com" => query is null && Regex.IsMatch(path, @"^/embed/[A-Za-z0-9_-]{6,64}$"),
                "vk.com" => path == "/video_ext.php" && query is not null && Regex.IsMatch(query, @"^(?:oid=-?\d+&id=\d+|id=\d+&oid=-?\d+)$"),
                "rutube.ru" => query is null && Regex.IsMatch(path, @"^/play/embed/[A-Za-z0-9_-]{1,128}/?$"),
                _ => false
            };
        }

        /// <summary>
        /// Returns true for empty values and for relative, root, ./, ../ and href fragment
        /// references. Otherwise it decides by the scheme before the first ':'.
        /// </summary>
        private static bool IsSafeUrlValue(string tag, string attribute, string raw)
        {
            var value = raw?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            var normalized = value.ToLower(CultureInfo.InvariantCulture);
            // Protocol-relative values are rejected here, before the single '/' check below would
            // accept them.
            if (normalized.StartsWith("//", StringComparison.Ordinal))
            {
                return false;
            }

            if (normalized.StartsWith('/') || normalized.StartsWith("./", StringComparison.Ordinal) || normalized.StartsWith("../", StringComparison.Ordinal))
            {
                return true;
            }

            if (attribute == "href" && normalized.StartsWith('#'))
            {
                return true;
            }

            var separator = value.IndexOf(':', StringComparison.Ordinal);
            var nextPathOrFragment = new[] { value.IndexOf('/', StringComparison.Ordinal), value.IndexOf('#', StringComparison.Ordinal), value.IndexOf('?', StringComparison.Ordinal) }
                .Where(i => i >= 0).DefaultIfEmpty(-1).Min();
            // With no colon, or a colon after the first '/', '#' or '?', the value is treated as
            // relative: "foo/bar:baz" passes, while "page:1" reaches the scheme switch and fails.
            if (separator <= 0 || (nextPathOrFragment >= 0 && separator > nextPathOrFragment))
            {
                return true;
            }

            // http and https pass for every URL attribute; mailto and tel pass only on href; data
            // passes only on img src.
            return value.Substring(0, separator).ToLower(CultureInfo.InvariantCulture) switch
            {
                "http" or "https" => true,
                "mailto" or "tel" => attribute == "href",
                "data" => attribute == "src" && tag == "img",
                _ => false
            };
        }

        private static bool Is(string key, string expected)
            => string.Equals(key, expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Every listed tag starts with an empty attribute set, so tags like br or sup are kept but
        /// carry only data-* attributes.
        /// </summary>
        private static Dictionary<string, HashSet<string>> BuildSafelist()
        {
            var allowed = new[] { "p", "div", "span", "br", "hr", "h1", "h2", "h3", "h4", "h5", "h6",
                "blockquote", "pre", "code", "ul", "ol", "li", "table", "thead", "tbody", "tfoot", "tr", "th", "td",
                "caption", "colgroup", "col", "strong", "em", "b", "i", "u", "s", "strike", "del", "ins", "sub", "sup",
                "small", "mark", "a", "img", "figure", "figcaption", "details", "summary", "abbr", "cite", "dfn", "kbd",
                "samp", "var", "dl", "dt", "dd", "section", "article", "aside", "header", "footer", "nav", "main", "ruby", "rt", "rp", "wbr",
                "svg", "path", "circle", "rect", "line", "polyline", "polygon", "text", "g", "defs", "use", "symbol", "clippath",
                "video", "audio", "source", "track", "iframe" }
                .ToDictionary(t => t, _ => new HashSet<string>(StringComparer.Ordinal));
            // Names are lowercased on insert, so "viewBox" is stored as "viewbox"; a tag missing
            // from the array would make the indexer throw KeyNotFoundException.
            void allow(string tag, params string[] attributes)
            {
                foreach (var attribute in attributes)
                {
                    allowed[tag].Add(attribute.ToLowerInvariant());
                }
            }
            allow("a", "href", "title", "target", "rel", "class", "id");
            allow("img", "src", "alt", "title", "width", "height", "class", "loading");
            allow("video", "src", "controls", "width", "height", "poster", "preload");
            allow("audio", "src", "controls", "preload");
            allow("source", "src", "type");
            allow("track", "src", "kind", "srclang", "label", "default");
            allow("iframe", "src", "width", "height", "style", "frameborder", "allowfullscreen", "data-lexical-platform", "data-lexical-videoid");
            allow("th", "colspan", "rowspan", "scope");
            allow("td", "colspan", "rowspan");
            allow("col", "span");
            allow("colgroup", "span");
            allow("blockquote", "cite");
            allow("abbr", "title");
            allow("details", "open");
            allow("ol", "start", "type", "reversed");
            allow("li", "value");
            // These tags share the same set of generic attributes, added on top of any
            // tag-specific ones above.
            foreach (var tag in new[] { "p", "div", "span", "h1", "h2", "h3", "h4", "h5", "h6", "pre", "code", "blockquote",
                "table", "ul", "ol", "li", "strong", "em", "b", "i", "u", "s", "del", "ins", "mark", "figure", "figcaption",
                "section", "article", "aside", "header", "footer", "nav", "main", "details", "summary", "tr", "td", "th", "thead", "tbody", "tfoot" })
            {
                allow(tag, "class", "id", "style", "data-type", "data-value", "data-id", "data-label", "data-key", "dir", "lang", "title");
            }
            allow("div", "data-emoji");
            allow("svg", "viewBox", "width", "height", "xmlns", "class", "id", "fill", "stroke");
            allow("path", "d", "fill", "stroke", "stroke-width", "class", "id");
            allow("circle", "cx", "cy", "r", "fill", "stroke", "class", "id");
            allow("rect", "x", "y", "width", "height", "rx", "ry", "fill", "stroke", "class", "id");
            allow("line", "x1", "y1", "x2", "y2", "stroke", "class", "id");
            allow("text", "x", "y", "class", "id", "fill");
            allow("g", "transform", "class", "id", "fill", "stroke");
            // The href on use is still screened by the second pass of SanitizeHtml, since href is
            // a URL attribute.
            allow("use", "href", "x", "y", "width", "height");
            return allowed;
        }
    }
}
