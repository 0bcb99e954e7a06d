/*
 * Scores how far a second word is from a first: 0 means the same word, and int.MaxValue means no
 * usable match. Each letter of the first word is paired with the first unpaired letter of the
 * second that is either equal within one position or similar by IsSame. Paired letters are blanked
 * with spaces so that none pairs twice. Similar letters and non-letters add a penalty that doubles
 * the penalty so far. The result adds that penalty to the share of unpaired letters and to a
 * length difference, both relative to the first word's length.
 */
using System;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Common.Entities.Correctors
{
    /// <summary>
    /// Holds the string extension Intersect and the one-way letter-similarity table it uses.
    /// </summary>
    public static class CorrectorWord {
        /// <summary>
        /// The first word must be non-empty, since its first and last characters are read before
        /// the loop; an empty second word returns int.MaxValue straight away.
        /// </summary>
        public static double Intersect(this string first, string second)
        {
            if (string.IsNullOrEmpty(second))
                return int.MaxValue;

            var count = 0;
            // Both words are copied to arrays because paired characters are overwritten with
            // spaces while scanning.
            var firstArray = first.ToArray();
            var secondArray = second.ToArray();

            var start = false;
            var isFirst = false;
            int total = 0;
            var totalDistance = 0.0;
            var lastWord = first.Length;
            var notEquelCount = 0;
            // Each penalty step is half of one letter's share: for a three-letter first word, 0.5
            // / 3 ≈ 0.167.
            var incStep = 0.5 / firstArray.Length;
            int symC = 0;

            if (firstArray[0] == secondArray[0])
                symC++;

            if (firstArray[firstArray.Length - 1] == secondArray[secondArray.Length - 1])
                symC++;


            for (var i = 0; i < firstArray.Length; i++)
            {
                var letter = firstArray[i];

                if (!char.IsLetter(letter))
                {
                    // Non-letters in the first word are never paired; they only double the penalty
                    // so far and add one step.
                    totalDistance = totalDistance * 2 + incStep;
                    continue;
                }

                for (var j = 0; j < secondArray.Length; j++)
                {
                    var otherLetter = secondArray[j];
                    // Spaces mark letters already paired, so they are skipped.
                    if (otherLetter == ' ') 
                        continue;

                    if (letter == otherLetter)
                    {
                        // total counts equal letters met while start is set, plus an equal first
                        // letter in both words; any plain mismatch met while scanning clears
                        // start.
                        if (start || (i == 0 && j == 0))
                            total++;

                        start = true;
                        // isFirst records an equal letter at the same index within the first two
                        // positions.
                        if (j == i && i < 2)
                            isFirst = true;

                        // An equal letter more than one position away is not paired, and the scan
                        // goes on.
                        if (Math.Abs(j - i) < 2)
                        {
                            count++;

                            secondArray[j] = ' ';
                            firstArray[i] = ' ';
                            break;
                        }
                    }
                    else if (IsSame(letter, otherLetter))
                    {
                        // A similar letter counts as a match but doubles the penalty and adds a
                        // step: for a three-letter word, 0 becomes 0.167 and then 0.5. Only the
                        // second word's letter is blanked.
                        totalDistance = totalDistance * 2 + incStep;
                        count++;
                        secondArray[j] = ' ';
                        break;
                    }
                    else
                        start = false;
                }

                notEquelCount++;
            }

            // Without an aligned equal letter in the first two positions, one match is taken away.
            if (!isFirst)
                count--;

            if (count == 0)
                return int.MaxValue;

            // Length difference relative to the first word: "кот" against "коты" gives 1 / 3.
            double lenghtDistance = (double)Math.Abs(lastWord - second.Length) / lastWord;
            // Share of the first word's letters left unpaired.
            double thisDistance = 1 - ((double)count / lastWord);

            // When the run count differs from the match count, both distances are scaled by the
            // share of the second word's letters outside the run.
            if (total != count)
            {
                var thisPart = 1 - ((double)total / second.Length);
                lenghtDistance = lenghtDistance * thisPart + (thisDistance * thisPart);
            }

            // Trace of "кот" against "кат": к and т pair exactly, and а pairs with о by IsSame,
            // adding 0.167. total 2 against count 3 gives a factor of 1/3 on distances that are
            // both 0, so the result is about 0.167.
            return thisDistance
                 + lenghtDistance
                 + totalDistance;
        }

        /// <summary>
        /// Lists, for the first character, the characters of the second word it may stand for, and
        /// the pairs are one-way: 'ф' accepts 'в', but 'в' accepts only 'г'. Labels that look
        /// doubled, like 'a' and 'а', are distinct characters, since C# rejects duplicate case
        /// labels. Intersect calls this only for unequal letters, so entries matching a character
        /// to itself and the '0' label are never reached from it.
        /// </summary>
        private static bool IsSame(char f, char c) {
            var isSame = false;

            switch (f) {
                case 'a':
                case 'а':
                    isSame = c == 'о' || c == 'а';
                    break;
                case 'в':
                    isSame = c == 'г';
                    break;
                case 'ф':
                    isSame = c == 'в';
                    break;
                case 'г':
                    isSame = c == 'в';
                    break;
                case '0':
                case 'o':
                case 'о':
                    isSame = c == 'а' || c == 'о' || c == 'ё';
                    break;
                case 'и':
                    isSame = c == 'е';
                    break;
                case 'e':
                case 'е':
                    isSame = c == 'и' || c == 'е';
                    break;
                case 'c':
                case 'с':
                    isSame = c == 'з' || c == 'с';
                    break;
                case 'д':
                    isSame = c == 'т' || c == 'ч';
                    break;
                case 't':
                case 'т':
                    isSame = c == 'д' || c == 'т';
                    break;
                case 'з':
                    isSame = c == 'с';
                    break;
                case 'y':
                case 'у':
                    isSame = c == 'ю' || c == 'у';
                    break;
                case 'ю':
                    isSame = c == 'у';
                    break;
                case 'x':
                case 'х':
                    isSame = c == 'г' || c == 'х';
                    break;
                case 'щ':
                    isSame = c == 'ш';
                    break;
                case 'ш':
                    isSame = c == 'щ';
                    break;
                case 'ч':
                    isSame = c == 'щ';
                    break;
                case 'ѐ':
                case 'ё':
                    isSame = c == 'е' || c == 'ё' || c == 'о';
                    break;
            }

            return isSame;
        }
    }
}
