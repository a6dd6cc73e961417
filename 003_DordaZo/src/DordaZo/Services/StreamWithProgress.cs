using System;
using System.IO;

namespace DordaZo.Services
{
    /// <summary>
    /// Read-through wrapper around a stream that raises ProgressChanged after each read with the bytes read so far.
    /// </summary>
    public class StreamWithProgress : Stream
    {
        private readonly Stream _stream;
        private long _bytesRead;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public StreamWithProgress(Stream stream)
        {
            _stream = stream;
        }

        public override bool CanRead => _stream.CanRead;
        public override bool CanSeek => _stream.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _stream.Length;
        public override long Position { get => _stream.Position; set => _stream.Position = value; }
        public override void Flush() => _stream.Flush();
        public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _stream.Read(buffer, offset, count);
            _bytesRead += read;
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(_bytesRead, _stream.Length));
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _stream.Dispose();
            base.Dispose(disposing);
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(long bytesRead, long length)
            {
                BytesRead = bytesRead;
                Length = length;
            }

            public long BytesRead { get; }
            public long Length { get; }
            public double ProgressPerc => Length == 0 ? 0 : (double)BytesRead / Length * 100;
        }
    }
}
