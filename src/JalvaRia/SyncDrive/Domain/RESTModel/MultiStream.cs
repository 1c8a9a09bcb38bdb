using System;
using System.IO;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// A read-only, forward-only stream over several part streams read one after the other
    /// (the multipart header, the file body and the multipart footer of an upload).
    /// </summary>
    public class MultiStream : Stream
    {
        #region Delegates and events

        /// <summary>
        /// Reports upload progress: <paramref name="read"/> bytes of <paramref name="size"/> read so far.
        /// </summary>
        public delegate void EmitRead(long read, long size, string tag);

        /// <summary>
        /// Raised each time about <c>emitChunk</c> more bytes have been read, and once at the end.
        /// </summary>
        public event EmitRead OnEmitRead;

        #endregion

        #region Fields

        private readonly Stream[] _parts;
        private readonly long _emitChunk;
        private readonly string _tag;
        private readonly long _length;
        private int _current;
        private long _read;
        private long _lastEmit;

        #endregion

        #region Constructors

        /// <summary>
        /// Concatenates <paramref name="parts"/>; seekable parts are rewound to their start.
        /// </summary>
        /// <param name="parts">the part streams, in order</param>
        /// <param name="emitChunk">bytes between two <see cref="OnEmitRead"/> events</param>
        /// <param name="tag">text passed with each event</param>
        public MultiStream(Stream[] parts, long emitChunk, string tag)
        {
            _parts = parts;
            _emitChunk = emitChunk;
            _tag = tag;
            foreach (Stream part in parts)
            {
                if (part.CanSeek)
                {
                    part.Position = 0;
                }
                _length += part.Length;
            }
        }

        #endregion

        #region Stream members

        /// <summary>
        /// Always true.
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Always false: the stream is read forward only.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// The sum of the part lengths.
        /// </summary>
        public override long Length
        {
            get { return _length; }
        }

        /// <summary>
        /// The number of bytes read so far; cannot be set.
        /// </summary>
        public override long Position
        {
            get { return _read; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Reads from the current part, moving on to the next part when it is exhausted.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            while (n == 0 && _current < _parts.Length && count > 0)
            {
                n = _parts[_current].Read(buffer, offset, count);
                if (n == 0)
                {
                    _current++;
                }
            }
            _read += n;
            if (OnEmitRead != null && (_read - _lastEmit >= _emitChunk || (n == 0 && _lastEmit != _read)))
            {
                _lastEmit = _read;
                OnEmitRead(_read, _length, _tag);
            }
            return n;
        }

        /// <summary>
        /// Nothing is buffered.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closes the parts.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Stream part in _parts)
                {
                    part.Close();
                }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
