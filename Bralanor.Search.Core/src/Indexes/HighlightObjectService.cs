/*
 * Keeps an in-memory catalog of highlight objects and finds them in tokenized text. Each object is
 * indexed into an in-memory document index in two ways: one document for each distinct main form
 * of its strong synonyms, and one two-field document for its weak synonyms and search context.
 * Search turns the input words into index terms, asks the index for candidate documents, and then
 * confirms each candidate by finding its terms as adjacent runs in token position order. Weak
 * synonyms also need a context phrase nearby. Init loads the repository in full once and, on later
 * calls, applies the repository's change list; AddRange, Delete and Search all work on the shared
 * id dictionary and document index.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Terms.Selectors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes {
    public sealed class HighlightObjectService : IHighlightObjectService {
        /// <summary>
        /// Maps object id to object. Search and Get read it, AddRange writes it under its own local
        /// lock, and Delete removes from it.
        /// </summary>
        private readonly Dictionary<string, HighlightObjectInfo> _dictionary = new(10000);
        private readonly IHighlightObjectRepository _dictionaryRepository;
        /// <summary>
        /// Serializes Init's full load against its change-applying pass.
        /// </summary>
        private readonly Object _initLock = new();
        private readonly IMorphology _morphology;
        private readonly ILocalLogger _localLogger;
        private IndexSearcherProvider _indexSearcherProvider;
        private HighlightMemoryDocumentIndex _documentIndex;
        private readonly IWordSelector _wordSelector;
        /// <summary>
        /// False until the full repository load finishes; after that, each Init call applies
        /// incremental changes instead of reloading.
        /// </summary>
        private bool _isInit;

        public HighlightObjectService(
            IHighlightObjectRepository dictionaryRepository,
            IMorphology morphology,
            IWordSelector wordSelector = null,
            ILocalLogger localLogger = null) {
            _dictionaryRepository = dictionaryRepository;
            _morphology = morphology;
            _localLogger = localLogger;
            // The word selector falls back from the argument to the morphology's own selector,
            // then to a new IndexWordSelector. The document index uses the same selector.
            _wordSelector = wordSelector ?? morphology.WordSelector ?? new IndexWordSelector();
            _documentIndex = new HighlightMemoryDocumentIndex(morphology, _wordSelector);
            _indexSearcherProvider = new IndexSearcherProvider(_documentIndex, morphology);
            // Init starts on a background task, so the constructor returns before the repository
            // is loaded. Search calls Init as well, and whichever call takes the lock first does
            // the load while the other waits.
            _ = Task.Factory.StartNew(Init);
        }

        /// <summary>
        /// Without a repository, Init marks the service ready at once, and no object is loaded
        /// until AddRange is called.
        /// </summary>
        public HighlightObjectService(
            IMorphology morphology,
            IWordSelector wordSelector = null) : this(null, morphology, wordSelector) {
        }

        private void Init() {
            // With no repository there is nothing to load, so the service counts as initialized
            // from the start.
            if (_dictionaryRepository == null) {
                _isInit = true;
            }

            // After the first load, each call instead pulls the change list and replays it. New
            // objects are batched for AddRange, Deleted ones are removed, and Changed ones are
            // removed and then re-added so their old index documents go away.
            if (_isInit) {
                lock (_initLock) {
                List<HighlightObjectChanges> list = _dictionaryRepository?.GetChanges();
                if (list != null && list.FastAny()) {
                    List<HighlightObjectInfo> bulkListAdd = new();
                    foreach (HighlightObjectChanges d in list) {
                        // Entries with no object are skipped.
                        HighlightObjectInfo o = d?.Object;
                        if (o == null) {
                            continue;
                        }

                        switch (d.Type) {
                            case HighlightObjectChangesType.New:
                                bulkListAdd.Add(o);
                                break;
                            case HighlightObjectChangesType.Deleted:
                                Delete(o.Id);
                                break;
                            case HighlightObjectChangesType.Changed:
                                Delete(o.Id);
                                bulkListAdd.Add(o);
                                break;
                        }
                    }
                    if (bulkListAdd.FastAny()) {
                        AddRange(bulkListAdd);
                    }
                }
                }
                return;
            }

            // Double-checked under the lock: when two callers race, the second finds _isInit set
            // and returns without loading a second time.
            lock (_initLock) {
                if (_isInit) {
                    return;
                }

                if (_dictionaryRepository != null) {
                    List<HighlightObjectInfo> data = _dictionaryRepository?.Get();
                    Load(data);
                }
                _isInit = true;
            }
        }

        /// <summary>
        /// Fills the cached term-id lists of a weak object the first time they are needed, keyed by
        /// each original phrase. Lists that are already set are kept as they are, and blank phrases
        /// get no entry.
        /// </summary>
        private void LoadWeakContext(HighlightObjectInfo obj) {
            if (obj.Weak == null) {
                return;
            }

            if (obj.Weak.WeakSearchContextTerms == null) {
                Dictionary<string, List<long>> weakSearchContextTerms = new(obj.Weak.WeakSearchContext?.Count ?? 0);
                foreach (string text in obj.Weak.WeakSearchContext ?? Enumerable.Empty<string>()) {
                    if (string.IsNullOrEmpty(text)) {
                        continue;
                    }

                    List<MatchWordToken> wordsMatch = _morphology.GetMatch(text);
                    // Each phrase becomes the ordered term ids of its tokens. For example, a
                    // two-word phrase gives two ids, which FindObjectBySynNew later looks for as
                    // an adjacent run.
                    List<long> terms = GetMatchWordTokens(wordsMatch).Select(x => x.Term.Id).ToList();
                    weakSearchContextTerms[text] = terms;
                }
                obj.Weak.WeakSearchContextTerms = weakSearchContextTerms;
            }

            if (obj.Weak.WeakSynonymTerms == null) {
                Dictionary<string, List<long>> weakSynonymTerms = new Dictionary<string, List<long>>(obj.Weak.WeakSynonyms?.Count ?? 0);
                foreach (string text in obj.Weak.WeakSynonyms ?? Enumerable.Empty<string>()) {
                    if (string.IsNullOrEmpty(text)) {
                        continue;
                    }
                    List<MatchWordToken> wordsMatch = _morphology.GetMatch(text);
                    List<long> terms = GetMatchWordTokens(wordsMatch).Select(x => x.Term.Id).ToList();
                    weakSynonymTerms[text] = terms;
                }
                obj.Weak.WeakSynonymTerms = weakSynonymTerms;
            }
        }

        private void Load(List<HighlightObjectInfo> data) {
            AddRange(data);
        }

        /// <summary>
        /// Indexes a batch of objects and records them by id; an object with an id that is already
        /// present replaces the dictionary entry.
        /// </summary>
        public void AddRange(IEnumerable<HighlightObjectInfo> items) {
            if (items == null) {
                return;
            }

            // Search reads these field names back. Strong documents carry only the strong field,
            // and that single field is how Search tells them apart from weak documents.
            string fieldStrong = "strong";
            string fieldSearchContext = "searchContext";
            string fieldWeakSynonyms = "weakSynonyms";
            List<IndexDocument> docs = new();
            Object sync = new();
            // Null items or a missing index means nothing is stored.
            HighlightMemoryDocumentIndex index = _documentIndex;
            if (index == null) {
                return;
            }

            _localLogger?.Info("Start object indexing");
            int count = 0;
            // Items are processed in parallel, so the shared dictionary, document list and counter
            // are touched only under sync.
            Parallel.ForEach(items, d => {
                lock (sync) {
                    _dictionary[d.Id] = d;
                }
                HighlightObjectInfo o = d;
                // One document per distinct main form: strong synonyms that share a main form
                // yield a single document, which holds just that form in its strong field.
                Dictionary<string, string> mainStrong = GetMainFormDictionary(o.StrongSynonyms);
                foreach (KeyValuePair<string, string> item in mainStrong) {
                    IndexDocument doc = new(d.Id);
                    IndexField field = fieldStrong.GetField(item.Value);
                    doc.Add(field);
                    lock (sync) {
                        docs.Add(doc);
                    }
                }
                HighlightObjectWeak weak = o.Weak;
                // A weak document is built only when both the weak synonyms and the search context
                // are set. Its two fields hold the space-joined distinct main forms.
                if (weak?.WeakSynonyms != null && weak.WeakSearchContext != null) {
                    IndexDocument doc = new(d.Id);
                    Dictionary<string, string> searchContextMain = GetMainFormDictionary(weak.WeakSearchContext);
                    Dictionary<string, string> weakSynonymsMain = GetMainFormDictionary(weak.WeakSynonyms);

                    string searchContext = string.Join(" ", searchContextMain.Keys);
                    IndexField field = fieldSearchContext.GetField(searchContext);
                    doc.Add(field);

                    string weakSynonyms = string.Join(" ", weakSynonymsMain.Keys);
                    field = fieldWeakSynonyms.GetField(weakSynonyms);
                    doc.Add(field);

                    IndexDocument[] v = null;
                    lock (sync) {
                        docs.Add(doc);
                        // Once the pending list passes 100 documents, it is taken out under the
                        // lock and saved outside it, so the save does not hold up other workers.
                        // Any strong documents pending at that point go out in the same batch.
                        if (docs.Count > 100) {
                            v = docs.ToArray();
                            docs.Clear();
                        }
                    }

                    if (v != null) {
                        index.Save(v);
                    }
                }

                lock (sync) {
                    count++;
                    _localLogger?.Info($"Objects processed:{count}");
                }
            });
            // Saves whatever is left after the parallel pass, which may be fewer than 100
            // documents or none.
            index.Save(docs.ToArray());
            // Term ids for weak phrases are resolved only after the final save, so these lookups
            // run once every document of this batch is in the index.
            Parallel.ForEach(items, item => {
                LoadWeakContext(item);
            });
        }

        /// <summary>
        /// Removes the object and its index documents; an unknown id does nothing.
        /// </summary>
        public void Delete(string id) {
            if (_dictionary.ContainsKey(id)) {
                _ = _dictionary.Remove(id);
                _documentIndex.Delete(new List<string> { id });
            }
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public HighlightObjectInfo Get(string id) {
            return _dictionary.ContainsKey(id) ? _dictionary[id] : null;
        }

        public ObjectItemMatchResult Search(List<MatchWordToken> words) {
            Init();
            Dictionary<long, List<TermMatchWordToken>> dictOfTerms = new(words.Count);
            // dictOfTerms is filled as a side effect, with every token grouped by term id. The
            // returned keys are the main forms that exist in the index, and they become the query
            // terms.
            List<string> tokenIndexedForms = GetDictOfTokens(words, dictOfTerms).Select(x => x.Key).ToList();
            Dictionary<long, FindTermResult> allResults = _indexSearcherProvider.FindAll("*", tokenIndexedForms);

            // Starts as a copy of all words, and the tokens of each confirmed match are removed,
            // so what remains is the unmatched part. A result returned early still lists every
            // word here.
            List<MatchWordToken> notFoundWords = words.ToList();
            Dictionary<string, ObjectItemMatch> foundObjects = new();
            ObjectItemMatchResult matchResult = new() { _FoundObjects = foundObjects, _NotMatch = notFoundWords };

            if (!allResults.FastAny()) {
                return matchResult;
            }
            foreach (KeyValuePair<long, FindTermResult> keyValuePair in allResults) {
                FindTermResult result = keyValuePair.Value;
                IndexDocument item = result.Document;
                if (result.Document == null) {
                    continue;
                }

                List<FoundHighlightObject> foundItems = new();
                // A single field marks a strong document, whose terms must appear as one adjacent
                // run in position order. The count check only skips documents with more terms than
                // matched tokens; the run search makes the actual decision.
                if (item._fields.Count == 1) {
                    List<TermMatchWordToken> foundTokens = GetMatchWordTokens(result.TermIds, dictOfTerms);
                    if (foundTokens.Count >= item["strong"]._terms.Length) {
                        foundTokens = foundTokens.OrderBy(x => x.Token._Position).ToList();
                        List<FoundHighlightObject> found = IntersectMatchWordTokens(foundTokens, item["strong"]._terms);
                        foundItems.AddRange(found);
                    }
                }
                else if (item["searchContext"] != null) {
                    // Weak documents are checked against the stored object rather than the
                    // document fields, because FindObjectBySynNew works on the object's cached
                    // term lists.
                    if (_dictionary.ContainsKey(item.ExternalId)) {
                        HighlightObjectInfo obj = _dictionary[item.ExternalId];
                        if (obj.Weak != null && obj.Weak.WeakSearchContext.FastAny()) {
                            FindObjectBySynNew(obj, dictOfTerms, foundItems);
                        }
                    }
                }

                if (!foundItems.FastAny()) {
                    continue;
                }

                // Several matches of one object are merged into a single ObjectItemMatch keyed by
                // external id.
                foreach (FoundHighlightObject found in foundItems) {
                    found.Tokens.ForEach(x => notFoundWords.Remove(x));
                    if (foundObjects.ContainsKey(item.ExternalId)) {
                        ObjectItemMatch match = foundObjects[item.ExternalId];
                        match._Found.Add(found);
                    }
                    else {
                        HighlightObjectInfo linkObj = Get(item.ExternalId);
                        ObjectItemMatch match = new(found) { _Object = linkObj };
                        foundObjects[item.ExternalId] = match;
                    }
                }
            }

            return matchResult;
        }

        /// <summary>
        /// Finds weak matches of one object. A weak synonym phrase counts only when all its terms
        /// occur as an adjacent run and a run of some search context phrase lies within the
        /// distance Filter allows.
        /// </summary>
        private void FindObjectBySynNew(
            HighlightObjectInfo obj,
            Dictionary<long, List<TermMatchWordToken>> dictOfTokens,
            List<FoundHighlightObject> foundObjects) {
            LoadWeakContext(obj);
            HighlightObjectWeak weak = obj.Weak;
            Dictionary<string, List<long>> searchContext = weak.WeakSearchContextTerms;
            foreach (KeyValuePair<string, List<long>> item in weak.WeakSynonymTerms) {
                List<long> synonymTerms = item.Value;
                List<TermMatchWordToken> foundSynonym = GetMatchWordTokens(synonymTerms, dictOfTokens);
                if (foundSynonym.Count < synonymTerms.Count) {
                    //All synonyms should be found
                    continue;
                }
                // Runs are found by position, so tokens gathered per term must be sorted first.
                foundSynonym = foundSynonym.OrderBy(x => x.Token._Position).ToList();
                List<FoundHighlightObject> foundOneSemantic = IntersectMatchWordTokens(foundSynonym, synonymTerms);
                if (!foundOneSemantic.FastAny()) {
                    continue;
                }

                // Each context phrase is tried against the synonym runs that are still left.
                foreach (KeyValuePair<string, List<long>> item2 in searchContext) {
                    List<long> contextTerms = item2.Value;
                    List<TermMatchWordToken> foundContext = GetMatchWordTokens(contextTerms, dictOfTokens);
                    if (foundContext.Count < contextTerms.Count) {
                        continue;
                    }
                    foundContext = foundContext.OrderBy(x => x.Token._Position).ToList();
                    if (!foundContext.FastAny()) {
                        continue;
                    }

                    List<FoundHighlightObject> foundTwoItem = IntersectMatchWordTokens(foundContext, contextTerms);
                    if (!foundTwoItem.FastAny()) {
                        continue;
                    }

                    List<FoundHighlightObject> filteredResult = Filter(foundTwoItem, foundOneSemantic, contextTerms.Count, synonymTerms.Count);
                    if (!filteredResult.FastAny()) {
                        continue;
                    }
                    foreach (FoundHighlightObject found in filteredResult) {
                        // Accepted synonym runs are removed, so a later context phrase cannot
                        // report the same run again.
                        _ = foundOneSemantic.Remove(found);
                    }
                    foundObjects.AddRange(filteredResult);
                }
            }
        }

        private void GetObjectBySyn(IndexDocument item, Dictionary<long, List<TermMatchWordToken>> dictOfTokens, List<FoundHighlightObject> foundObjects) {
            IndexField searchContextField = item["searchContext"];
            IndexField weakSynonymsField = item["weakSynonyms"];
            IndexFieldTerm[] contextTerms = weakSynonymsField._terms;
            IndexFieldTerm[] synonymTerms = searchContextField._terms;
            List<long> synonymTokens = synonymTerms.Select(x => x.TermId).ToList();
            List<TermMatchWordToken> foundSynonym = GetMatchWordTokens(synonymTokens, dictOfTokens).OrderBy(x => x.Token._Position).ToList();
            List<FoundHighlightObject> foundTwoContext = IntersectMatchWordTokens(foundSynonym, synonymTerms);

            List<long> contextTokens = contextTerms.Select(x => x.TermId).ToList();
            List<TermMatchWordToken> foundContext = GetMatchWordTokens(contextTokens, dictOfTokens).OrderBy(x => x.Token._Position).ToList();
            List<FoundHighlightObject> foundWeak = IntersectMatchWordTokens(foundContext, contextTerms);
            List<FoundHighlightObject> filtered = Filter(foundTwoContext, foundWeak, synonymTerms.Length, contextTerms.Length);
            foundObjects.AddRange(filtered);
        }


        /// <summary>
        /// Keeps runs from the second list that lie near some run of the first list. For each
        /// first-list run it takes the start and end positions, then walks second-list runs whose
        /// token counts reach the given minimums, and stops at the first one whose closest
        /// end-to-end distance is under 20. Example: a context run at 3-4 and a synonym run at
        /// 10-11 give distances 8, 7, 7 and 6, so the minimum of 6 keeps the synonym run.
        /// </summary>
        [SuppressMessage("Minor Code Smell", "S2178:Short-circuit logic should be used in boolean contexts", Justification = "<Pending>")]
        [SuppressMessage("Performance", "CA1868:Unnecessary call to 'Contains(item)'", Justification = "<Pending>")]
        private static List<FoundHighlightObject> Filter(List<FoundHighlightObject> foundContextObjects, List<FoundHighlightObject> foundTokensWeakObjects, int contextTermsCount, int weakTermsCount) {
            List<FoundHighlightObject> result = new(foundContextObjects.Count);
            foreach (FoundHighlightObject foundSyn in foundContextObjects) {
                int distance = 21;
                List<MatchWordToken> synTokens = foundSyn.Tokens;
                // Starts at the extremes so that the first position sets both bounds.
                int startPosition = int.MaxValue;
                int endPosition = -1;
                for (int m = 0; m < synTokens.Count; m++) {
                    int position = synTokens[m]._Position;
                    if (startPosition > position) {
                        startPosition = position;
                    }
                    if (endPosition < position) {
                        endPosition = position;
                    }
                }
                int startWeakPosition = int.MaxValue;
                int endWeakPosition = -1;
                foreach (FoundHighlightObject f in foundTokensWeakObjects) {
                    List<MatchWordToken> tokens = f.Tokens;
                    if (synTokens.Count >= contextTermsCount && tokens.Count >= weakTermsCount && synTokens.Count > 0 && tokens.Count > 0) {
                        for (int l2 = 0; l2 < tokens.Count; l2++) {
                            int position = tokens[l2]._Position;
                            if (startWeakPosition > position) {
                                startWeakPosition = position;
                            }
                            if (endWeakPosition < position) {
                                endWeakPosition = position;
                            }
                        }
                        distance = Math.Abs(endWeakPosition - startPosition);
                        distance = Math.Min(Math.Abs(endWeakPosition - endPosition), distance);
                        distance = Math.Min(Math.Abs(startPosition - startWeakPosition), distance);
                        distance = Math.Min(Math.Abs(endPosition - startWeakPosition), distance);
                        if (distance < 20) {
                            result.Add(f);
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Tokenizes the text with the morphology and passes the tokens to the token overload.
        /// </summary>
        public ObjectItemMatchResult Search(string text) {
            List<MatchWordToken> tokens = _morphology.GetMatch(text);
            return Search(tokens);
        }

        /// <summary>
        /// Maps each phrase to its main form. Keys are distinct, so phrases that share a main form
        /// collapse to one entry; null input gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetMainFormDictionary(List<string> strongSynonyms) {
            Dictionary<string, string> result = new(strongSynonyms?.Count ?? 0);
            if (strongSynonyms == null) {
                return result;
            }
            foreach (string text in strongSynonyms) {
                // Text is trimmed unless it is already interned, and the result is interned so
                // that repeated phrases share one string instance.
                string tokenWord = string.IsInterned(text) ?? text.TrimStart().TrimEnd();
                tokenWord = string.Intern(tokenWord);
                string mainForm = _morphology.GetMainFormText(tokenWord);
                result[mainForm] = mainForm;
            }
            return result;
        }

        /// <summary>
        /// Finds adjacent runs in position-sorted tokens that carry the given term ids in order. A
        /// token whose term is not the expected one restarts the run, or is dropped when it is not
        /// the first term either. Example: terms [A, B] with A at 5 and B at 6 yield one run; with
        /// B at 8, the gap clears the collected tokens and the tokens run out, so no run is
        /// reported.
        /// </summary>
        private static List<FoundHighlightObject> IntersectMatchWordTokens(List<TermMatchWordToken> foundTokens, List<long> terms) {
            List<FoundHighlightObject> foundItems = new();
            if (foundTokens.Count == 0) {
                return foundItems;
            }
            int prev = -1;
            int found = 0;
            List<TermMatchWordToken> intersects = new(foundTokens.Count);
            int i = 0;
            int startCount = foundTokens.Count;
            int searchLength = terms.Count;
            for (int k = 0; k < startCount; k++) {
                if (found >= searchLength) {
                    break;
                }
                TermMatchWordToken token = foundTokens[k];
                if (searchLength <= i) {
                    break;
                }
                long term = terms[i];
                if (term != token.Term.Id) {
                    i = 0;
                    found = 0;
                    prev = -1;
                    intersects.Clear();
                    if (terms[0] != token.Term.Id) {
                        continue;
                    }
                }
                MatchWordToken curTok = token.Token;
                i++;
                // A token at the same position as the previous one, or at the next position,
                // continues the run; any larger gap clears the collected tokens.
                if (prev >= 0 && prev != curTok._Position && prev + 1 != curTok._Position) {
                    intersects.Clear();
                    found = 0;
                }
                found++;
                prev = curTok._Position;
                intersects.Add(token);
                // A complete run is reported and the state is reset, so later tokens can form
                // further runs of the same terms.
                if (found == searchLength) {
                    foundItems.Add(new FoundHighlightObject { Tokens = intersects.Select(x => x.Token).ToList() });
                    found = 0;
                    i = 0;
                    prev = -1;
                    intersects.Clear();
                }
            }
            return foundItems;
        }

        /// <summary>
        /// Uses the same run search as the overload above, but takes the expected ids from index
        /// field terms. Unlike that overload, an empty token list simply skips the loop.
        /// </summary>
        private static List<FoundHighlightObject> IntersectMatchWordTokens(List<TermMatchWordToken> foundTokens, IndexFieldTerm[] terms) {
            List<FoundHighlightObject> foundItems = new();
            int prev = -1;
            int found = 0;
            List<TermMatchWordToken> intersects = new(foundTokens.Count);
            int i = 0;
            int startCount = foundTokens.Count;
            int searchLength = terms.Length;
            for (int k = 0; k < startCount; k++) {
                if (found >= searchLength) {
                    break;
                }
                TermMatchWordToken item = foundTokens[k];
                if (searchLength <= i) {
                    break;
                }
                IndexFieldTerm term = terms[i];
                if (term._termId != item.Term.Id) {
                    i = 0;
                    found = 0;
                    prev = -1;
                    intersects.Clear();
                    if (terms[0]._termId != item.Term.Id) {
                        continue;
                    }
                }
                MatchWordToken curTok = item.Token;
                i++;
                if (prev >= 0 && prev != curTok._Position && prev + 1 != curTok._Position) {
                    intersects.Clear();
                    found = 0;
                }
                found++;
                prev = curTok._Position;
                intersects.Add(item);
                if (found == searchLength) {
                    foundItems.Add(new FoundHighlightObject { Tokens = intersects.Select(x => x.Token).ToList() });
                    found = 0;
                    i = 0;
                    prev = -1;
                    intersects.Clear();
                }
            }
            return foundItems;
        }

        /// <summary>
        /// Resolves each word, or each child of a word that has children, to the index term of its
        /// main form, and drops words the index does not know. The result groups tokens by
        /// main-form text, and dictOfTerms groups the same tokens by term id. Both keep every
        /// occurrence, so a word repeated in the text appears once per position.
        /// </summary>
        [SuppressMessage("Style", "IDE0090:Use 'new(...)'", Justification = "<Pending>")]
        [SuppressMessage("Style", "IDE0010:Add missing cases", Justification = "<Pending>")]
        [SuppressMessage("Performance", "CA1854:Prefer the 'IDictionary.TryGetValue(TKey, out TValue)' method", Justification = "<Pending>")]
        private Dictionary<string, List<TermMatchWordToken>> GetDictOfTokens(List<MatchWordToken> words, Dictionary<long, List<TermMatchWordToken>> dictOfTerms) {
            Dictionary<string, List<TermMatchWordToken>> result = new(words.Count);
            foreach (MatchWordToken token in words) {
                if (token.Children.FastAny()) {
                    foreach (MatchWordToken child in token.Children) {
                        string tokenWord = GetMainForm(child._Word) ?? child._Word;
                        Term term = _documentIndex.GetTerm(tokenWord);
                        if (term == null) {
                            continue;
                        }
                        TermMatchWordToken item = new() { Token = child, Term = term };
                        if (!result.ContainsKey(tokenWord)) {
                            result.Add(tokenWord, new List<TermMatchWordToken>(2) { item });
                        }
                        else {
                            result[tokenWord].Add(item);
                        }
                        if (!dictOfTerms.ContainsKey(term.Id)) {
                            dictOfTerms.Add(term.Id, new List<TermMatchWordToken>(2) { item });
                        }
                        else {
                            dictOfTerms[term.Id].Add(item);
                        }
                    }
                }
                else {
                    string tokenWord = GetMainForm(token._Word) ?? token._Word;
                    Term term = _documentIndex.GetTerm(tokenWord);
                    if (term == null) {
                        continue;
                    }
                    TermMatchWordToken item = new() { Token = token, Term = term };
                    if (!result.ContainsKey(tokenWord)) {
                        result.Add(tokenWord, new List<TermMatchWordToken>(2) { item });
                    }
                    else {
                        result[tokenWord].Add(item);
                    }

                    if (!dictOfTerms.ContainsKey(term.Id)) {
                        dictOfTerms.Add(term.Id, new List<TermMatchWordToken>(2) { item });
                    }
                    else {
                        dictOfTerms[term.Id].Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Concatenates the tokens of each term id in list order. Ids with no tokens add nothing,
        /// and an id that occurs at several positions adds all of them, so the count can exceed the
        /// number of ids. Example: ids [A, B] with A at 2 and 7 and B at 3 give three tokens.
        /// </summary>
        private List<TermMatchWordToken> GetMatchWordTokens(List<long> termIds, Dictionary<long, List<TermMatchWordToken>> dictOfTokens) {
            List<TermMatchWordToken> result = new(termIds.Count);
            int count = termIds.Count;
            for (int k = 0; k < count; k++) {
                long i = termIds[k];
                if (dictOfTokens.ContainsKey(i)) {
                    result.AddRange(dictOfTokens[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Pairs each token with the index term of its main form; the term is null when the index
        /// has no such form.
        /// </summary>
        private List<TermMatchWordToken> GetMatchWordTokens(List<MatchWordToken> tokens) {
            int count = tokens.Count;
            List<TermMatchWordToken> result = new(count);

            for (int i = 0; i < count; i++) {
                MatchWordToken token = tokens[i];
                string tokenWord = token._Word;
                string normalisingWord = GetMainForm(tokenWord) ?? tokenWord;
                Term term = _documentIndex.GetTerm(normalisingWord);
                result.Add(new TermMatchWordToken { Token = token, Term = term });
            }
            return result;
        }
        /// <summary>
        /// Takes the first lexis item's main form text, falling back to that item's own text. It
        /// returns null when the morphology returns no items, and callers then use the word itself.
        /// </summary>
        private string GetMainForm(string tokenWord) {
            LexisResult lexis = _morphology.GetLexis(tokenWord);
            return lexis.Items.Count > 0 ? lexis.Items[0]?.Main?.Text ?? lexis.Items[0]?.Text : null;
        }
    }
}
