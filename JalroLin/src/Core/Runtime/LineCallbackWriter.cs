/*
 * Buffers written characters and hands each completed line to the callback. Write(string) feeds
 * each character through Write(char), and a newline ends the line. Flush passes on any partial
 * line left in the buffer.
 */
using System;
using System.IO;
using System.Text;

namespace JalroLin.Core.Runtime
{
    // Collects written text line-by-line and surfaces each completed line via callback,
    // so a host can show output as it arrives. Writes may come from any thread.
    public sealed class LineCallbackWriter : TextWriter
    {
        private readonly Action<string> _onLine;
        private readonly StringBuilder _buf = new StringBuilder();
        private readonly object _lock = new object();

        public LineCallbackWriter(Action<string> onLine)
        {
            _onLine = onLine;
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void Write(char value)
        {
            string line = null;
            lock (_lock)
            {
                if (value == '\n')
                {
                    // One or more trailing '\r' characters are dropped, so "ok\r\n" yields "ok".
                    line = _buf.ToString().TrimEnd('\r');
                    _buf.Clear();
                }
                else
                {
                    _buf.Append(value);
                }
            }
            // The callback runs after the lock is released, so writes from other threads are not
            // blocked while it runs.
            if (line != null)
            {
                _onLine(line);
            }
        }

        public override void Write(string value)
        {
            if (value == null) return;
            foreach (var ch in value)
            {
                Write(ch);
            }
        }

        public override void Flush()
        {
            string line = null;
            lock (_lock)
            {
                // An empty buffer emits nothing. A partial line is passed on as written, with no
                // '\r' trimming.
                if (_buf.Length > 0)
                {
                    line = _buf.ToString();
                    _buf.Clear();
                }
            }
            if (line != null)
            {
                _onLine(line);
            }
        }
    }
}
