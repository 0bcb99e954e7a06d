/*
 * Builds short upper-case keys from names by turning Cyrillic text into Latin letters. GenerateKey
 * calls Transliteration and then samples the result at a fixed step. Transliteration upper-cases
 * the text, rewrites two letter pairs, and then maps each character in turn. Both methods are pure
 * string functions with no shared state.
 */
using System;
using System.Text;

namespace TORTELIO.Storage.Server.Contracts.Helpers
{
    public static class StringHelper
    {
        /// <summary>
        /// Takes up to about four characters evenly spaced through the transliterated upper-case
        /// name: "PROJECT" (length 7, step 2) gives "PORT". Throws on null input.
        /// </summary>
        public static string GenerateKey(this string name)
        {
            // Transliteration returns a null input as null, so ToUpper then throws. A
            // whitespace-only name comes back unchanged from Transliteration, so ToUpper is what
            // upper-cases it here.
            var key = name.Transliteration().ToUpper();
            var length = key.Length;
            var step = length / 3;

            // Keys shorter than three characters give a step of 0, which is forced to 1 so the
            // loop can advance. For example, "ALPHA" (length 5, step 1) keeps all five characters,
            // while a 12-character key (step 4) keeps indices 0, 4 and 8, which is three
            // characters. An empty string gives an empty key.
            if (step == 0)
            {
                step = 1;
            }

            // A step of length/3 picks indices 0, step, 2·step and possibly 3·step, so four is the
            // usual capacity.
            var sb = new StringBuilder(4);

            for (int i = 0; i < length; i += step)
            {
                if (length > i)
                {
                    sb.Append(key[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Upper-cases the text and maps Cyrillic letters to Latin ones; hard and soft signs are
        /// dropped.
        /// </summary>
        public static string Transliteration(this string value)
        {
            // Null, empty or whitespace-only input is returned as it is, without being
            // upper-cased.
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // The ten extra characters of capacity leave room for expansions such as Щ becoming
            // SHCH.
            var sb = new StringBuilder(value.Length + 10);
            // Upper-casing first means the switch only needs capital Cyrillic cases. Lower-case
            // Latin input also comes out upper-case.
            var str = value.ToUpperInvariant();
            // These two-letter pairs are replaced before the per-letter pass, so they never reach
            // the single-letter mapping.
            str = str.Replace("ЭЙ", "A").Replace("АЙ", "Y");

            for (var i = 0; i < str.Length; i++)
            {
                var c = str[i];

                switch (c)
                {
                    // Ъ and Ь use continue and append nothing, so each one shortens the output by
                    // one character.
                    case 'Ъ':
                        continue;
                    case 'Ь':
                        continue;
                    case 'А':
                        sb.Append("A");
                        break;
                    case 'Б':
                        sb.Append("B");
                        break;
                    case 'В':
                        sb.Append("V");
                        break;
                    case 'Г':
                        sb.Append("G");
                        break;
                    case 'Д':
                        sb.Append("D");
                        break;
                    case 'Е':
                        sb.Append("E");
                        break;
                    case 'Ё':
                        sb.Append("YO");
                        break;
                    // Some letters share an output: Ж and Г both give G, Ц and З give Z, Ю and У
                    // give U, and Э and Е give E. Different names can therefore transliterate to
                    // the same text.
                    case 'Ж':
                        sb.Append("G");
                        break;
                    case 'З':
                        sb.Append("Z");
                        break;
                    case 'И':
                        sb.Append("I");
                        break;
                    case 'К':
                        sb.Append("K");
                        break;
                    case 'Л':
                        sb.Append("L");
                        break;
                    case 'М':
                        sb.Append("M");
                        break;
                    case 'Н':
                        sb.Append("N");
                        break;
                    case 'О':
                        sb.Append("O");
                        break;
                    case 'П':
                        sb.Append("P");
                        break;
                    case 'Р':
                        sb.Append("R");
                        break;
                    case 'С':
                        sb.Append("S");
                        break;
                    case 'Т':
                        sb.Append("T");
                        break;
                    case 'У':
                        sb.Append("U");
                        break;
                    case 'Ф':
                        sb.Append("F");
                        break;
                    case 'Х':
                        sb.Append("H");
                        break;
                    case 'Ц':
                        sb.Append("Z");
                        break;
                    case 'Ч':
                        sb.Append("CH");
                        break;
                    case 'Ш':
                        sb.Append("SH");
                        break;
                    case 'Щ':
                        sb.Append("SHCH");
                        break;
                    case 'Э':
                        sb.Append("E");
                        break;
                    case 'Ю':
                        sb.Append("U");
                        break;
                    case 'Я':
                        sb.Append("YA");
                        break;
                    case 'Ы':
                        sb.Append("Y");
                        break;
                    // A Й that follows А or Э has already been consumed by the pair replacement,
                    // so only other occurrences reach this case.
                    case 'Й':
                        sb.Append("J");
                        break;
                    // Any letter or digit not matched above passes through unchanged, including
                    // letters of other scripts. For example, a space (code 32, 32 % 3 = 2) becomes
                    // "Z", and a hyphen (code 45, remainder 0) becomes "A".
                    default:
                        // Latin letters and digits pass through unchanged. Every other character
                        // becomes "A" or "Z" depending on its code modulo 3, so the output length
                        // is kept.
                        if (Char.IsLetterOrDigit(c))
                        {
                            sb.Append(c);
                        }
                        else if (c % 3 == 0)
                        {
                            sb.Append("A");
                        }
                        else
                        {
                            sb.Append("Z");
                        }

                        break;
                }
            }

            return sb.ToString();
        }
    }
}
