/*
 * Exposes a read-only window onto another stream that starts where the wrapped stream stood at
 * construction and ends after a fixed byte count. Read caps each request by BytesLeft. Position
 * and Seek translate offsets relative to that start and update BytesLeft to match the new place.
 * Writing and resizing throw NotSupportedException.
 */
using System;
using System.IO;

namespace NetworkTools {
    public class StreamPiece : Stream {
        readonly Stream _wrapped;
        readonly long _initialPosition;
        readonly long _maxLength;

        public long BytesLeft { get; private set; }

        public StreamPiece(Stream wrapped, long bytesToRead) {
            _wrapped = wrapped;
            _initialPosition = wrapped.CanSeek ? wrapped.Position : -1; // -1 Ok because we won't Seek to it ever
            _maxLength = bytesToRead;
            BytesLeft = bytesToRead;
        }

        public override bool CanRead { get { return _wrapped.CanRead; } }
        public override bool CanSeek { get { return _wrapped.CanSeek; } }
        public override bool CanWrite { get { return false; } }
        public override long Length
        {
            get
            {
                // Clamps to what the wrapped stream still holds past the start: max 100, wrapped
                // length 150 and start 80 give 70.
                return Math.Min(_maxLength, _wrapped.Length - _initialPosition);
            }
        }
        public override long Position
        {
            get { return _wrapped.Position - _initialPosition; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException();
                long oldWrapPosition = _wrapped.Position;
                long newWrapPosition = _initialPosition + value;
                _wrapped.Position = newWrapPosition;
                // Moving back returns bytes to BytesLeft and moving forward spends them, so going
                // back 10 bytes makes 10 more readable.
                BytesLeft += oldWrapPosition - newWrapPosition;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (BytesLeft <= 0) return 0;

            // The cast cannot overflow because the minimum is at most count; a request for 4096
            // with 10 bytes left reads at most 10.
            int result = _wrapped.Read(buffer, offset, (int) Math.Min(count, BytesLeft));
            BytesLeft -= result;
            return result;
        }

        public override void Flush() { _wrapped.Flush(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long newWrapPosition = 0L;
            switch (origin)
            {
                case SeekOrigin.Begin: newWrapPosition = _initialPosition + offset; break;
                case SeekOrigin.Current: newWrapPosition = _wrapped.Position + offset; break;
                // Offsets from End count from the clamped Length, so offset 0 lands just past the
                // last byte of the piece.
                case SeekOrigin.End: newWrapPosition = _initialPosition + this.Length + offset; break;
            }
            long newPosition = newWrapPosition - _initialPosition;
            if (newPosition < 0) throw new IOException("Attempted to Seek before the beginning of the stream");

            _wrapped.Position = newWrapPosition;
            // Recomputed from the full size, not adjusted: max 100 and a seek to 30 leave 70,
            // while a seek past the end leaves it negative and Read then returns 0.
            BytesLeft = _maxLength - newPosition;

            return newPosition;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
