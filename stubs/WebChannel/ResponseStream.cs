// Stand-in for the WCF web client runtime (WebChannelFactory) under Mono: Mono 6.8's own one cannot send or read raw Stream bodies.
using System;
using System.IO;
using System.Net;

namespace Stubs.WebChannel
{
    /// <summary>
    /// A large response body: the part already read, then the rest of the network stream. Closing it, or reading it
    /// to the end, closes the response and frees the connection.
    /// </summary>
    internal sealed class ResponseStream : Stream
    {
        #region Fields

        private readonly Stream _head;
        private readonly Stream _body;
        private readonly HttpWebResponse _response;

        #endregion

        #region Constructor

        /// <summary>
        /// Joins the buffered start of a body with the rest of it.
        /// </summary>
        public ResponseStream(Stream head, Stream body, HttpWebResponse response)
        {
            _head = head;
            _body = body;
            _response = response;
        }

        #endregion

        #region Stream

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _head.Read(buffer, offset, count);
            if (read == 0)
            {
                read = _body.Read(buffer, offset, count);
                if (read == 0)
                {
                    _response.Close();
                }
            }
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _response.Close();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
