/*
 * Approximates Russian stemming by stripping suffixes, and expands a word into inflected forms for
 * search. Stemming strips the first matching ending from three fixed lists, trying adjective
 * endings, then noun, then verb. Get takes the resulting stem and category and appends every
 * ending from that category's list to rebuild candidate forms. Each resulting Lexis is linked to
 * one shared main Lexis that collects all the forms and the category.
 */
using Bralanor.Search.Core.Common.Entities;
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Interfaces
{
    public class DefaultSteamer : ISteamer, IStemming
    {
        /// <summary>
        /// Endings are matched in array order, not by length, and the first hit returns. For
        /// example, "книгами" matches no adjective ending, then matches "ами" in the noun list,
        /// giving ("книг", Noun). With no match the input comes back unchanged as Unknown, and a
        /// null value throws on EndsWith.
        /// </summary>
        public Tuple<string, WordType> Stemming(string value)
        {
            foreach (var item in EndAdvs)
            {
                if (value.EndsWith(item))
                {
                    value = value.Substring(0, value.Length - item.Length);
                    return Tuple.Create(value, WordType.Adjective);
                }
            }
            foreach (var item in EndNoun)
            {
                if (value.EndsWith(item))
                {
                    value = value.Substring(0, value.Length - item.Length);
                    return Tuple.Create(value, WordType.Noun);
                }
            }
            foreach (var item in EndVerbs)
            {
                if (value.EndsWith(item))
                {
                    value = value.Substring(0, value.Length - item.Length);
                    return Tuple.Create(value, WordType.Verb);
                }
            }
            return Tuple.Create(value, WordType.Unknown);
        }

        /// <summary>
        /// Adjective endings are tried first, so a word ending in one of these is classed as an
        /// adjective even if a noun or verb ending would also fit.
        /// </summary>
        private static readonly string[] EndAdvs = new string[] { "ая", "яя", "ой", "ей", "ую", "юю", "его",
             "ему", "ому", "ый", "ий", "ого", "ым", "им", "ыми", "ими", "ое", "ее", "ое", "ее", "ые", "ие",
             "ых", "им"
        };

        private static readonly string[] EndNoun = new string[] { "ью", "ами", "иями", "иях", "ями", "иям", "ах",
            "ия", "ией", "ию", "ем", "ом", "ов", "ок", "ев", "ях", "ии", "ям", "а", "я", "е", "ы", "у", "й",
            "ю", "ёю", "ё", "ь", "о", "и"
        };

        private static readonly string[] EndVerbs = new string[] { "ать", "ашь", "аем", "ат", "аю", "ам", "ала", "ало",
            "али", "ал", "ешь", "еем", "еть", "ет", "ем", "ею", "ишь", "ить", "ите", "им", "ит", "ила", "ило", "или",
            "ил", "оть", "еть", "ете", "ело", "ела", "ели", "ел", "ли", "ло", "ла", "ять", "яем", "ят", "яю", "ыть",
            "ут", "уть", "ть", "ют", "чь", "шь", "ам", "у", "ю"
        };

        public List<Lexis> Get(string value)
        {
            // Every returned entry shares main as its Main, but main itself is not in the list;
            // the first entry is a separate Lexis for the input word.
            var main = new Lexis(value, 5);
            var result = new List<Lexis>
            {
            new Lexis(value, 5) {Main = main}
            };

            // Words of three letters or fewer, and words whose stem comes out empty (such as
            // "иями"), return only that first entry.
            if (value.Length > 3)
            {
                var (baseWord, type) = Stemming(value);

                if (!String.IsNullOrEmpty(baseWord))
                {
                    switch (type)
                    {
                        case WordType.Noun:
                            foreach (var item in EndNoun)
                            {
                                var word = baseWord + item;
                                main.AddForm(word);
                                main.Type = LexisType.Noun;
                                result.Add(new Lexis(word, 5) { Main = main, Type = LexisType.Noun });
                            }
                            break;
                        case WordType.Verb:
                            foreach (var item in EndVerbs)
                            {
                                var word = baseWord + item;
                                main.AddForm(word);
                                main.Type = LexisType.Verb;
                                result.Add(new Lexis(word, 5) { Main = main, Type = LexisType.Verb });
                            }
                            break;
                        case WordType.Adjective:
                            foreach (var item in EndAdvs)
                            {
                                var word = baseWord + item;
                                main.AddForm(word);
                                main.Type = LexisType.Adjective;
                                result.Add(new Lexis(word, 5) { Main = main, Type = LexisType.Adjective });
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            return result;
        }
    }
}
