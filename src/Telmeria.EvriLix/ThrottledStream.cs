using System;
using System.IO;

namespace Telmeria.EvriLix
{
    /// <summary>
    /// Passes reads and writes to another stream in the amounts a BandwidthThrottler grants, so
    /// the throttler's limit is shared among all open streams of its channel.
    /// </summary>
    public class ThrottledStream : Stream
    {
        private readonly Stream _inner;
        private readonly BandwidthThrottler _throttler;
        private bool _disposed;

        public ThrottledStream(Stream inner, BandwidthThrottler throttler)
        {
            _inner = inner;
            _throttler = throttler;
            // Registered at once, so the stream must be disposed to leave the throttler's share.
            _throttler.AddStream(this);
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;

        public override long Position
        {
            get { return _inner.Position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;
            // Ask may grant 0, but a Read returning 0 means end of stream, so at least 1 byte is
            // always passed on. A read can return fewer bytes than count, so callers must loop.
            int granted = (int)Math.Max(1, Math.Min(count, _throttler.Ask(count)));
            return _inner.Read(buffer, offset, granted);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writes loop until every byte has been granted and written.
            while (count > 0)
            {
                int granted = (int)Math.Max(1, Math.Min(count, _throttler.Ask(count)));
                _inner.Write(buffer, offset, granted);
                offset += granted;
                count -= granted;
            }
        }

        public override void Flush() { _inner.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            // The flag keeps a second Dispose from removing the stream twice.
            if (disposing && !_disposed)
            {
                _disposed = true;
                _throttler.RemoveStream(this);
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
