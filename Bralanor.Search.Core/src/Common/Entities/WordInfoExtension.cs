/*
 * Turns one grammatical or lexical tag, written as a short or full Russian label, into one or more
 * WordAttributeType flags on a WordAttribute. The string extension Parse creates a fresh
 * WordAttribute and hands it to the two-argument Parse. That method lowercases the tag, strips
 * every whitespace character with ReplaceWhiteSpace, and matches the result exactly against a
 * fixed table of spellings. Several spellings share one flag, and some tags add several flags at
 * once. Blank input, tags starting with an asterisk, and spellings not in the table add nothing.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Common.Entities
{
    /// <summary>
    /// Static holder for the string extensions; it keeps no per-call state, so every call works
    /// only on its arguments.
    /// </summary>
    public static class WordInfoExtension
    {
        /// <summary>
        /// Always returns a new WordAttribute. If the tag is null, blank, asterisk-prefixed or
        /// unknown, the returned attribute has no flags added by this call. A null receiver is
        /// allowed here because the guard in the two-argument Parse runs before any member of the
        /// string is touched.
        /// </summary>
        public static WordAttribute Parse(this string wordInfo)
        {
            var att = new WordAttribute();
            Parse(wordInfo, att);
            return att;
        }
        /// <summary>
        /// Pattern for runs of one or more whitespace characters, created once when the class is
        /// initialized; ReplaceWhiteSpace below filters characters itself and does not go through
        /// it.
        /// </summary>
        static Regex _replace = new Regex(@"\s+");

        /// <summary>
        /// Removes every character for which char.IsWhiteSpace is true, inner ones included, rather
        /// than collapsing runs. For example "ед. ч." becomes "ед.ч." and "именительный падеж"
        /// becomes "именительныйпадеж". A null argument throws at val.Length, so callers must pass
        /// a non-null string.
        /// </summary>
        public static string ReplaceWhiteSpace(this string val)
        {
            // The capacity is the input length because the output can only be shorter or equal.
            var sb = new StringBuilder(val.Length);
            foreach (var c in val)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds flags for a single tag to an existing attribute. It only ever calls Add, so flags
        /// already on the attribute are not cleared, and repeated calls with different tags build
        /// up a combined set. The attribute must be non-null whenever the tag matches a case,
        /// because Add is then called on it.
        /// </summary>
        public static void Parse(string wordInfo, WordAttribute attribute)
        {
            // Besides null and empty, this also rejects whitespace-only input. Such input would
            // become an empty string after whitespace removal and make the str[0] index below
            // throw.
            if (string.IsNullOrWhiteSpace(wordInfo)) return;
            // Every case label is lowercase with no spaces, so "Кр. Прилагательное" normalizes to
            // "кр.прилагательное" and matches. Only case and whitespace are normalized: dots,
            // hyphens, underscores, question marks and letter variants such as ё stay as written
            // and must match a label exactly.
            string str = wordInfo.ToLowerInvariant().ReplaceWhiteSpace();
            // Tags beginning with an asterisk are skipped without adding anything. The string is
            // guaranteed non-empty here, because whitespace-only input already returned.
            if (str[0] == '*') return;
            // Matching is exact string equality on the normalized tag, so punctuation decides the
            // case. "ср.р" and "ср.р." are both listed, but a form without its trailing dot, such
            // as "ед.ч", falls through to default.
            switch (str)
            {
                case "гл":
                case "глагол":
                    attribute.Add(WordAttributeType.Verb);
                    break;
                case "прил":
                case "прилагательное":
                    attribute.Add(WordAttributeType.Prilag);
                    break;
                // The underscore in "кр_прил" survives normalization, which removes only
                // whitespace.
                case "кр_прил":
                case "кр.прилагательное":
                case "краткоеприлагательное":
                    attribute.Add(WordAttributeType.ShortPrilag);
                    break;
                case "сущ":
                case "существительное":
                    attribute.Add(WordAttributeType.Noun);
                    break;
                case "им":
                case "именитльный.п.":
                case "именительныйп.":
                case "именительный.п.":
                case "именительныйпадеж":
                    attribute.Add(WordAttributeType.PImenitive);
                    break;
                case "рд":
                case "родительныйп.":
                case "родительныйпадеж":
                    attribute.Add(WordAttributeType.PRoditelny);
                    break;
                case "вн":
                case "винительныйп.":
                case "винительный.п.":
                case "винительныйпадеж":
                    attribute.Add(WordAttributeType.PVinitel);
                    break;
                case "дт":
                case "дательныйп.":
                case "дательный.п.":
                case "дательныйпадеж":
                    attribute.Add(WordAttributeType.PDative);
                    break;
                case "пр":
                case "пр1":
                case "пр2":
                case "предложныйп.":
                case "предложныйпадеж":
                    attribute.Add(WordAttributeType.PPred);
                    break;
                case "тв":
                case "творительныйп.":
                case "творительный.п.":
                case "творительныйпадеж":
                    attribute.Add(WordAttributeType.PTvorit);
                    break;
                // Latin "sg" and "pl" are accepted next to the Cyrillic forms for the same two
                // flags.
                case "ед":
                case "sg":
                case "ед.ч.":
                case "единственноечисло":
                    attribute.Add(WordAttributeType.SingulariaTantum);
                    break;
                case "мн":
                case "pl":
                case "мн.ч.":
                case "множественноечисло":
                    attribute.Add(WordAttributeType.PluraliaTantum);
                    break;
                case "ср":
                case "ср.р":
                case "ср.р.":
                case "среднийрод":
                    attribute.Add(WordAttributeType.SrRod);
                    break;
                case "буд":
                case "буд.вр.":
                case "будущеевремя":
                    attribute.Add(WordAttributeType.BudVremay);
                    break;
                case "наст":
                case "наст.вр.":
                case "настоящеевремя":
                    attribute.Add(WordAttributeType.NastVremay);
                    break;
                case "прош":
                case "прош.вр.":
                case "прошедшеевремя":
                    attribute.Add(WordAttributeType.ProshVremay);
                    break;
                case "действ":
                case "действ.зал.":
                case "действительныйзалог":
                    // Tags in this group add Verb as well as their own flag, so a single tag is
                    // enough to mark the word as a verb.
                    attribute.Add(WordAttributeType.Verb);
                    attribute.Add(WordAttributeType.DeistZalog);
                    break;
                case "од":
                case "одуш.":
                case "одушевленный":
                case "одушевленное":
                    attribute.Add(WordAttributeType.Odush);
                    break;
                case "жр":
                case "жен.р.":
                case "женскийрод":
                    attribute.Add(WordAttributeType.FemanRod);
                    break;
                case "мр":
                case "муж.р.":
                case "мужскойрод":
                    attribute.Add(WordAttributeType.ManRod);
                    break;
                // The digit-prefixed forms like "1л" match only these person cases. The bare
                // digits "1", "2" and "3" are separate cases further down.
                case "1л":
                case "1лицо":
                case "первоелицо":
                case "первоелицолицо":
                    attribute.Add(WordAttributeType.Lizo1);
                    break;
                case "2л":
                case "2лицо":
                case "второелицо":
                case "второелицолицо":
                    attribute.Add(WordAttributeType.Lizo2);
                    break;
                case "3л":
                case "3лицо":
                case "третьелицо":
                case "третьелицолицо":
                    attribute.Add(WordAttributeType.Lizo3);
                    break;
                case "неод":
                case "неодуш.":
                case "неодушевленный":
                case "неодушевленное":
                    attribute.Add(WordAttributeType.NeOdush);
                    break;
                case "страд":
                case "страд.зал.":
                case "страдательныйзалог":
                    attribute.Add(WordAttributeType.StradZalog);
                    break;
                case "повел":
                case "повелительноенакл.":
                case "повелительноенаклонение":
                    attribute.Add(WordAttributeType.PovelNaklon);
                    break;
                case "аббр":
                case "аббривиатура":
                    attribute.Add(WordAttributeType.Abbr);
                    break;
                case "зв":
                case "звательныйп.":
                case "звательныйпадеж":
                    attribute.Add(WordAttributeType.PZvat);
                    break;
                case "отч":
                case "отчество":
                    attribute.Add(WordAttributeType.Otchestvo);
                    break;
                case "имя":
                    attribute.Add(WordAttributeType.Name);
                    break;
                case "фам":
                case "фамилия":
                    attribute.Add(WordAttributeType.Famil);
                    break;
                // A bare digit matches only when it is the whole normalized tag. For example "1"
                // gives Sklon1, while "1л" gives Lizo1.
                case "1":
                    attribute.Add(WordAttributeType.Sklon1);
                    break;
                case "2":
                    attribute.Add(WordAttributeType.Sklon2);
                    break;
                case "3":
                    attribute.Add(WordAttributeType.Sklon3);
                    break;
                case "прев.степень":
                    attribute.Add(WordAttributeType.PrevosStepen);
                    break;
                case "арх":
                case "архаизм":
                    attribute.Add(WordAttributeType.Arhaizm);
                    break;
                case "разг":
                case "разговорное":
                    attribute.Add(WordAttributeType.Razgov);
                    break;
                case "сравн1":
                case "сравн2":
                case "сравн.степень":
                    attribute.Add(WordAttributeType.SravnStepen);
                    break;
                case "вопр.":
                    attribute.Add(WordAttributeType.QuestionWord);
                    break;
                case "указат":
                    attribute.Add(WordAttributeType.Ukaza);
                    break;
                case "безлич.гл.":
                    attribute.Add(WordAttributeType.BezliGlagol);
                    break;
                case "орг":
                    attribute.Add(WordAttributeType.Org);
                    break;
                // Full and short participle spellings all map to the single Prichastie flag. The
                // short adjective forms above, by contrast, have their own ShortPrilag flag.
                case "прич":
                case "кр_прич":
                case "причастие":
                case "кр.причастие":
                case "краткоепричастие":
                    attribute.Add(WordAttributeType.Prichastie);
                    break;
                case "перех":
                case "переходный":
                    attribute.Add(WordAttributeType.Perehodny);
                    break;
                // The tag "0" is the only numeric tag that maps to Constanta.
                case "0":
                    attribute.Add(WordAttributeType.Constanta);
                    break;
                case "част":
                case "частица":
                    attribute.Add(WordAttributeType.Chastiza);
                    break;
                case "изъяв":
                case "изъявительноенаклонение":
                    // Like the "действ" group, this adds Verb together with GlagolIzyav.
                    attribute.Add(WordAttributeType.Verb);
                    attribute.Add(WordAttributeType.GlagolIzyav);
                    break;
                case "анаф":
                    attribute.Add(WordAttributeType.AnafMestoim);
                    break;
                // The hyphen in "мест-п" is kept by normalization, so the tag must be written with
                // it.
                case "мест-п":
                case "притяж":
                case "местоим":
                case "местоимение":
                case "притяжательное":
                    attribute.Add(WordAttributeType.Mestoim);
                    break;
                // This dotted short form yields two flags, Mestoim and Prilag. The long forms
                // "местоимениеприлагательное" and "местоимение-прилагательное" further down yield
                // the single MestoimPrilag flag instead.
                case "местоим.прил.":
                    attribute.Add(WordAttributeType.Mestoim);
                    attribute.Add(WordAttributeType.Prilag);
                    break;
                // The question-marked forms are matched literally. "субст?" maps to MaybeSubst and
                // "сов?" to GlagolSovVidVopr, which is a different flag from the plain "сов" case,
                // while "прил?" gives the same Prilag as "прил".
                case "субст?":
                case "субстантивация":
                    attribute.Add(WordAttributeType.MaybeSubst);
                    break;
                case "сов?":
                    attribute.Add(WordAttributeType.GlagolSovVidVopr);
                    break;
                case "сов":
                case "совершенный":
                case "совершенныйвид":
                    attribute.Add(WordAttributeType.GlagolSovVid);
                    break;
                case "несов":
                case "несовершенный":
                case "несовершенныйвид":
                    attribute.Add(WordAttributeType.GlagolNotSovVid);
                    break;
                case "союз":
                    attribute.Add(WordAttributeType.Souz);
                    break;
                case "гео":
                case "топоним":
                    attribute.Add(WordAttributeType.Geo);
                    break;
                case "неперех":
                case "непереходный":
                    attribute.Add(WordAttributeType.NePerehod);
                    break;
                case "вкл":
                    attribute.Add(WordAttributeType.Vkl);
                    break;
                case "выкл":
                    attribute.Add(WordAttributeType.Vykl);
                    break;
                case "инф":
                case "инфинитив":
                    attribute.Add(WordAttributeType.Infinitive);
                    break;
                case "кач":
                case "качественное":
                    attribute.Add(WordAttributeType.Kachestvo);
                    // Kachestvo is always paired with Prilag, so a tag of this group also marks
                    // the word as Prilag.
                    attribute.Add(WordAttributeType.Prilag);
                    break;
                case "межд":
                case "междометие":
                    attribute.Add(WordAttributeType.Mezdomet);
                    break;
                case "искаж":
                case "искажение":
                    attribute.Add(WordAttributeType.Iskazen);
                    break;
                case "н":
                case "наречие":
                    attribute.Add(WordAttributeType.Narechie);
                    break;
                case "ор":
                case "общийрод":
                    // "ор" and "общийрод" set FemanRod and ManRod together plus Or, so the result
                    // carries both gender flags.
                    attribute.Add(WordAttributeType.FemanRod);
                    attribute.Add(WordAttributeType.ManRod);
                    attribute.Add(WordAttributeType.Or);
                    break;
                case "деепр":
                case "деепричастие":
                    attribute.Add(WordAttributeType.Deeprichastie);
                    break;
                // "хр" and the "комп" forms are separate cases with the same effect: each adds
                // only Komparative.
                case "хр":
                    attribute.Add(WordAttributeType.Komparative);
                    break;
                case "комп":
                case "компаратив":
                    attribute.Add(WordAttributeType.Komparative);
                    break;
                case "счетн":
                // Only the ё spelling "счётнаяформа" is listed for the long form. "счетнаяформа"
                // therefore reaches default, and only the abbreviation "счетн" covers the е
                // spelling.
                case "счётнаяформа":
                    attribute.Add(WordAttributeType.SchetForm);
                    break;
                case "прил?":
                    attribute.Add(WordAttributeType.Prilag);
                    break;
                case "числительное":
                    attribute.Add(WordAttributeType.Numeral);
                    break;
                case "поряд.числительное":
                case "порядковоечислительное":
                    attribute.Add(WordAttributeType.OrderNumeral);
                    break;
                case "предикатив":
                    attribute.Add(WordAttributeType.Predicative);
                    break;
                case "вводноеслово":
                    attribute.Add(WordAttributeType.EnterWord);
                    break;
                case "фраз":
                    attribute.Add(WordAttributeType.Fraz);
                    break;
                case "предлог":
                    attribute.Add(WordAttributeType.Predlog);
                    break;
                case "местоим.предикатив":
                    attribute.Add(WordAttributeType.MestoimPredicative);
                    break;
                case "глаголвличнойформе":
                    // Adds Verb together with GlagolVlichForm, like the other verb-form tags.
                    attribute.Add(WordAttributeType.Verb);
                    attribute.Add(WordAttributeType.GlagolVlichForm);
                    break;
                case "местоимениеприлагательное":
                case "местоимение-прилагательное":
                    attribute.Add(WordAttributeType.MestoimPrilag);
                    break;
                case "фразеологизм":
                    attribute.Add(WordAttributeType.Phraziologizm);
                    break;
                case "время":
                    // "время", "место" and "дата" each add Noun plus their own flag: Time, Address
                    // or Date.
                    attribute.Add(WordAttributeType.Noun);
                    attribute.Add(WordAttributeType.Time);
                    break;
                case "место":
                    attribute.Add(WordAttributeType.Noun);
                    attribute.Add(WordAttributeType.Address);
                    break;
                case "дата":
                    attribute.Add(WordAttributeType.Noun);
                    attribute.Add(WordAttributeType.Date);
                    break;
                case "число":
                    attribute.Add(WordAttributeType.Number);
                    break;
                case "интервал":
                    attribute.Add(WordAttributeType.Interval);
                    break;
                // The Latin tag "anyword" adds nine flags at once: Noun, Prilag, Verb, Mestoim,
                // Abbr, Address, Name, Narechie and Deeprichastie.
                case "anyword":
                    attribute.Add(WordAttributeType.Noun);
                    attribute.Add(WordAttributeType.Prilag);
                    attribute.Add(WordAttributeType.Verb);
                    attribute.Add(WordAttributeType.Mestoim);
                    attribute.Add(WordAttributeType.Abbr);
                    attribute.Add(WordAttributeType.Address);
                    attribute.Add(WordAttributeType.Name);
                    attribute.Add(WordAttributeType.Narechie);
                    attribute.Add(WordAttributeType.Deeprichastie);
                    break;
                // An unrecognized tag adds nothing and raises no error, so a caller cannot tell it
                // apart from a skipped asterisk tag by the attribute alone.
                default:
                    break;
            }
        }
    }
}
