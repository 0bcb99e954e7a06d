/*
 * Streams a UTF-8 text file line by line and turns each non-blank line into an IndexDocument with
 * a single "Text" field, paired with the line's start and length in the stream. The rows go to the
 * caller's callback in batches. Read drives the loop and Add builds each row. Map converts string
 * values to a requested type with Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Common.Readers
{
    /// <summary>
    /// Читатель строк из файла
    /// </summary>
    public sealed class CsvFileRowReader : IFileRowReader
    {
        /// <summary>
        /// Batch threshold: a batch is sent once it holds more than this many rows, so a full batch
        /// carries 101 rows.
        /// </summary>
        private const int BufSize = 100;

        private readonly ILocalLogger _localLogger;

        /// <inheritdoc />
        public CsvFileRowReader(ILocalLogger localLogger = null)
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
                    List<FileRowInfoContainer> buf = new List<FileRowInfoContainer>(BufSize);
                    object sync = new object();
                    long startPosition = 0;
                    long length = 0;

                    while ((currentLine = reader.ReadLine()) != null)
                    {
                        // The bounds are read from the reader right after ReadLine. Blank lines
                        // are skipped only after this, so their span still advances the positions
                        // but yields no row.
                        startPosition = reader.StartPosition;
                        length = reader.EndPosition - startPosition;
                        if (string.IsNullOrWhiteSpace(currentLine))
                        {
                            continue;
                        }

                        // A failure in Add or in the callback is logged, and reading continues
                        // with the next line. The finally below empties the batch even when the
                        // callback throws, so those rows are not offered again.
                        try
                        {
                            Add(currentLine, startPosition, length, buf);
                            if (buf.Count > BufSize)
                            {
                                try
                                {
                                    // The callback gets this same list instance, which is cleared
                                    // as soon as it returns, so a callback that keeps rows must
                                    // copy them.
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

                    // The last partial batch is sent outside the try, so an exception here reaches
                    // the caller, and the list is not cleared afterwards.
                    if (buf.Count > 0)
                    {
                        action.Invoke(buf);
                    }
                }
            }
        }

        /// <summary>
        /// Добавление стоки
        /// </summary>
        /// <param name="line">Строка</param>
        /// <param name="start">Начало</param>
        /// <param name="size">Длинна</param>
        /// <param name="buf">Буфер</param>
        private static void Add(string line,
            long start, long size, List<FileRowInfoContainer> buf)
        {
            string content = line;
            // The document id is computed from the line text through
            // CryptographyExtensions.ComputeMd5String, not from the line's position in the file.
            IndexDocument news = new IndexDocument(CryptographyExtensions.ComputeMd5String(line));

            news.Add(TextFieldExtension.GetField("Text", content));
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
            // Input for which FastAny is false yields a fresh empty list rather than null.
            if (!items.FastAny())
            {
                return new List<TValue>(0);
            }

            var result = new List<TValue>(items.Count);
            foreach (var item in items)
            {
                // Convert.ChangeType uses the current culture, so "42" with TValue int gives 42.
                // Text that cannot be converted, or a target type Convert cannot handle, throws
                // and aborts the whole mapping.
                var itemValue = (TValue)Convert.ChangeType(item, typeof(TValue));
                result.Add(itemValue);
            }

            return result;
        }
    }
}
