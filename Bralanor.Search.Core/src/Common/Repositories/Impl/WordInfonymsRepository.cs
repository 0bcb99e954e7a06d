/*
 * Loads word relation lists from every *.syn file under a folder into one in-memory dictionary and
 * answers lookups by word and relation type. Each line is split on ';' into a head word and up to
 * six comma-separated lists, stored in fixed order as synonyms, antonyms, hyperonyms, hyponyms,
 * holonyms and meronyms. Lookups try the word itself, then, when a morphology is given, its main
 * forms. Both constructors load the files, so the dictionary is filled before the object is
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Common.Types;

namespace Bralanor.Search.Core.Common.Repositories.Impl
{
    /// <summary>
    /// Хранилище синонимов
    /// </summary>
    public class WordInfonymsRepository : IWordInfonymsRepository
    {
        /// <summary>
        /// Расширениефайла
        /// </summary>
        private const string _fileExtension = "*.syn";
        /// <summary>
        /// Морфология
        /// </summary>
        private readonly IMorphology _morphology;

        /// <summary>
        /// Guards inserts into _wordsInfo; lookups in Get take no lock.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Синонимы
        /// </summary>
        private readonly Dictionary<string, WordInfonyms> _wordsInfo = new(1000000);

        /// <summary>
        /// Загрузка из директории
        /// </summary>
        /// <param name="directory">Директория</param>
        public WordInfonymsRepository(string directory)
        {
            // No morphology is set here, so Get finds only exact head words.
            LoadFromFolder(directory, Encoding.UTF8);
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="morphology"></param>
        public WordInfonymsRepository(IMorphology morphology)
        {
            _morphology = morphology;
            // Files are searched under the application's base directory and all its subfolders.
            LoadFromFolder(AppDomain.CurrentDomain.BaseDirectory, Encoding.UTF8);
        }

        /// <summary>
        /// Загрузка из директории
        /// </summary>
        /// <param name="folder">Директория</param>
        /// <param name="encoding">Кодировка</param>
        public void LoadFromFolder(string folder, Encoding encoding)
        {
            try
            {
                // GetFiles collects all matching files in every subfolder before loading starts.
                // Any exception, such as a missing folder or an unreadable file, is swallowed,
                // keeping what was loaded before it and skipping the remaining files.
                foreach (string file in Directory.GetFiles(folder, _fileExtension, SearchOption.AllDirectories))
                {
                    LoadFrom(file, encoding);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Загрузка
        /// </summary>
        /// <param name="fileName">файл</param>
        /// <param name="encoding">кодировка</param>
        public void LoadFrom(string fileName, Encoding encoding = null)
        {
            foreach (string line in File.ReadAllLines(fileName, encoding ?? Encoding.UTF8))
            {
                Add(line);
            }
        }

        /// <summary>
        /// Распарсить строку с синонимами
        /// </summary>
        /// <param name="value"></param>
        /// <returns>слова</returns>
        private static List<string> Split(string value)
        {
            // For example, "a, b,,c" gives a, b and c. Empty pieces are dropped before trimming,
            // so a piece of only spaces is kept and becomes an empty string.
            return value
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToList();
        }

        /// <summary>
        /// Безопасная распарсить строку с синонимами
        /// </summary>
        /// <param name="splitedLine">Элементы строки</param>
        /// <param name="index">индекс</param>
        /// <returns>Слова синонимы</returns>
        private static List<string> TrySplit(string[] splitedLine, int index)
        {
            // A missing field yields an empty list, so lines with fewer than seven fields are
            // accepted.
            if (splitedLine.Length > index)
            {

                return Split(splitedLine[index]);
            }
            return new List<string>(0);
        }

        /// <summary>
        /// Добавить еще один синоним через строку, вызывается при загрузке
        /// </summary>
        /// <param name="line">Строка</param>
        private void Add(string line)
        {
            // For example, "car;auto, automobile;;vehicle" gives head word "car", synonyms auto
            // and automobile, no antonyms, hyperonym vehicle and empty lists for the rest. Fields
            // after the seventh are ignored.
            string[] splitedLine = line.Split(';');

            string word = splitedLine[0].Trim();

            List<string> synonyms = TrySplit(splitedLine, 1);
            List<string> antonyms = TrySplit(splitedLine, 2);
            List<string> hyperonyms = TrySplit(splitedLine, 3);
            List<string> hyponyms = TrySplit(splitedLine, 4);
            List<string> holonyms = TrySplit(splitedLine, 5);
            List<string> meronyms = TrySplit(splitedLine, 6);

            // The first line for a head word wins. Later lines with the same word, from this or
            // another file, are dropped without merging. The check is repeated under the lock so
            // two concurrent loaders cannot both add the key.
            if (!_wordsInfo.ContainsKey(word))
            {
                lock (_sync)
                {
                    if (!_wordsInfo.ContainsKey(word))
                    {
                        _wordsInfo.Add(word, new WordInfonyms
                        {
                            Antonyms = antonyms,
                            Synonyms = synonyms,
                            Hyperonyms = hyperonyms,
                            Holonyms = holonyms,
                            Hyponyms = hyponyms,
                            Meronyms = meronyms
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Получить связанные слова по типу
        /// </summary>
        /// <param name="word">Word</param>
        /// <param name="type">Type</param>
        /// <returns>Synonims</returns>
        public ICollection<string> Get(string word,
            WordInfonymsType type = WordInfonymsType.Synonym)
        {
            WordInfonyms wordInfo = new WordInfonyms();
            if (!_wordsInfo.ContainsKey(word))
            {
                // The word is not trimmed here. Main forms are tried in the order the morphology
                // returns them, and the first one present is used. With no morphology or no match,
                // the default instance above remains.
                foreach (string key in _morphology?.GetMainForm(word) ?? Enumerable.Empty<string>())
                {
                    if (_wordsInfo.ContainsKey(key))
                    {
                        wordInfo = _wordsInfo[key];
                        break;
                    }
                }
            }
            else
            {
                wordInfo = _wordsInfo[word];
            }

            // For a word that was not found, this is a WordInfonyms whose lists were never set;
            // the result for the type comes from GetInfoByType.
            return wordInfo.GetInfoByType(type);
        }
    }
}
