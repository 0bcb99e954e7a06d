/*
 * Reads the stream through a 64 KiB buffer, splits lines on the '\n' byte and tracks absolute byte
 * offsets from the stream's position at construction. For the bytes "ab\r\ncd" read from offset 0,
 * the first ReadLine returns "ab" with positions 0 and 4, the second returns "cd" with 4 and 6,
 * and the third returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bralanor.Search.Core.Common.Readers
{
    /// <summary>
    /// Reads lines of a stream and keeps the byte positions of the last line read: StartPosition
    /// is its first byte, EndPosition the byte after its line break.
    /// </summary>
    public sealed class LocalStreamReader : IDisposable
    {
        private readonly Stream _stream;
        private readonly Encoding _encoding;
        private readonly byte[] _buffer = new byte[65536];
        private int _length;
        private int _offset;
        /// <summary>
        /// Stream offset of buffer byte 0. It grows by each consumed buffer's length, so
        /// _bufferStart + _offset is the absolute position.
        /// </summary>
        private long _bufferStart;

        public LocalStreamReader(Stream stream, Encoding encoding)
        {
            _stream = stream;
            _encoding = encoding;
            _bufferStart = stream.Position;
        }

        public long StartPosition { get; private set; }

        public long EndPosition { get; private set; }

        public string ReadLine()
        {
            var line = new List<byte>();
            StartPosition = _bufferStart + _offset;
            while (true)
            {
                if (_offset >= _length)
                {
                    _bufferStart += _length;
                    _length = _stream.Read(_buffer, 0, _buffer.Length);
                    _offset = 0;
                    // End of stream: a pending partial line is returned without a line break, and
                    // an empty one gives null.
                    if (_length == 0)
                    {
                        EndPosition = _bufferStart;
                        return line.Count == 0 ? null : Decode(line);
                    }
                }
                var b = _buffer[_offset++];
                if (b == (byte)'\n')
                {
                    EndPosition = _bufferStart + _offset;
                    return Decode(line);
                }
                line.Add(b);
            }
        }

        private string Decode(List<byte> line)
        {
            // A trailing '\r' is dropped so CRLF lines decode like LF ones, and a leading U+FEFF
            // character is removed from any line that starts with it.
            var count = line.Count > 0 && line[^1] == (byte)'\r' ? line.Count - 1 : line.Count;
            var text = _encoding.GetString(line.ToArray(), 0, count);
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        public void Dispose()
        {
        }
    }
}
