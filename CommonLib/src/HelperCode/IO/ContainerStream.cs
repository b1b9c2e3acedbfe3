/*
 * Base class for streams that wrap another stream. Every Stream member it overrides passes
 * straight through to the wrapped stream. A subclass overrides only the members whose behaviour it
 * changes, such as Read, and calls the base member to reach the inner stream.
 */
using System;
using System.IO;

namespace CommonLib.HelperCode.IO
{
    public abstract class ContainerStream : Stream
    {
        protected Stream ContainedStream { get; }

        protected ContainerStream(Stream stream)
        {
            // A null inner stream is rejected here, so every forwarding member can use
            // ContainedStream without its own check.
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            ContainedStream = stream;
        }

        public override bool CanRead => ContainedStream.CanRead;
        public override bool CanSeek => ContainedStream.CanSeek;
        public override bool CanWrite => ContainedStream.CanWrite;
        public override void Flush() => ContainedStream.Flush();
        public override long Length => ContainedStream.Length;
        public override long Position
        {
            get { return ContainedStream.Position; }
            set { ContainedStream.Position = value; }
        }
        public override int Read(byte[] buffer, int offset, int count) => ContainedStream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => ContainedStream.Seek(offset, origin);
        public override void SetLength(long value) => ContainedStream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => ContainedStream.Write(buffer, offset, count);
    }
}
