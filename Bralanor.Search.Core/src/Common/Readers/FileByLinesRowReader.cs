/*
 * Reads a UTF-8 file line by line and turns every line, blank ones included, into an
 * IndexDocument. Its id is the line's running number and its single "Content" field holds the
 * text, together with the line's start and length in the stream. Rows are buffered and passed to
 * the callback in large batches. Map only casts strings through object, and a private helper
 * copies strings into a shared list in parallel under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Common.Readers
{
    /// <summary>
    /// Чтение из файла по строкам
    /// </summary>
    public sealed class FileByLinesRowReader : IFileRowReader
    {
        /// <summary>
        /// A batch goes to the callback once it exceeds this size, i.e. at 3001 rows; the list
        /// starts with room for 100 and grows as needed.
        /// </summary>
        private const int BufSize = 3000;

        private readonly ILocalLogger _localLogger;

        /// <inheritdoc />
        public FileByLinesRowReader(ILocalLogger localLogger = null)
        {
            _localLogger = localLogger;
        }

        /// <inheritdoc />
        public void Read(string fileName, Action<List<FileRowInfoContainer>> action)
        {
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Encoding encoding = Encoding.UTF8;

                using (LocalStreamReader reader = new LocalStreamReader(fileStream, encoding))
                {
                    string currentLine;
                    List<FileRowInfoContainer> buf = new List<FileRowInfoContainer>(100);
                    object sync = new object();

                    long startPosition = 0;
                    long length = 0;
                    // Running document id, starting at 0. It advances only after Add succeeds, so
                    // a line whose Add throws does not use up a number, while rows dropped with a
                    // failing batch have already taken theirs.
                    int j = 0;
                    while ((currentLine = reader.ReadLine()) != null)
                    {
                        // Positions are taken from the reader straight after ReadLine and describe
                        // the line just returned.
                        startPosition = reader.StartPosition;
                        length = reader.EndPosition - startPosition;

                        try
                        {
                            Add(currentLine, startPosition, length, buf, j);
                            j++;
                            if (buf.Count > BufSize)
                            {
                                try
                                {
                                    // The callback receives this very list, which the finally
                                    // empties right after, even on error, so rows the callback
                                    // needs later must be copied.
                                    action.Invoke(buf);
                                }
                                finally
                                {
                                    buf.Clear();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _localLogger?.Error(ex.ToString());
                        }
                    }

                    // The remaining rows are sent outside the try, so a callback failure here
                    // propagates to the caller instead of being logged.
                    if (buf.Count > 0)
                    {
                        action.Invoke(buf);
                    }
                }
            }
        }

        /// <summary>
        /// Добавление строки
        /// </summary>
        /// <param name="line">Стркота</param>
        /// <param name="start">Начало</param>
        /// <param name="size">Длинна</param>
        /// <param name="buf">Буфер</param>
        /// <param name="index">Индекс</param>
        private static void Add(string line,
            long start, long size, List<FileRowInfoContainer> buf, long index)
        {
            string content = line;
            // The id is the running index as text, e.g. the third row added gets id "2".
            IndexDocument news = new IndexDocument(index.ToString());
            news.Add(TextFieldExtension.GetField("Content", content));
            FileRowInfoContainer elementData = new FileRowInfoContainer
            {
                RowInfo = new FileRowInfo
                {
                    start = start,
                    size = (int)size
                },
                Document = news,
            };

            buf.Add(elementData);
        }

        /// <inheritdoc />
        public List<TValue> Map<TValue>(List<string> items)
        {
            if (!items.FastAny())
            {
                return new List<TValue>(0);
            }

            var result = new List<TValue>(items.Count);
            foreach (var item in items)
            {
                // The cast through object compiles for any TValue but succeeds only when the
                // target accepts a string reference, such as string or object; any other type
                // throws InvalidCastException on the first item.
                result.Add((TValue)(Object)item);
            }

            return result;
        }

        private static void Map(List<string> list, object sync, List<string> buf)
        {
            // Items land in buf in whatever order the parallel workers reach the lock, so buf gets
            // every item of list but not necessarily in list order; the lock is needed because
            // List<T>.Add must not run concurrently.
            Parallel.ForEach(list, l =>
            {
                lock (sync)
                {
                    buf.Add(l);
                }
            });
        }
    }
}
