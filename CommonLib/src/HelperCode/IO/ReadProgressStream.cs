/*
 * Wraps a readable stream and raises ProgressChanged with the whole percentage of Length read so
 * far, each time that percentage rises during a Read.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace CommonLib.HelperCode.IO
{
    public class ReadProgressStream : ContainerStream
    { 
        private int _lastProgress;

        public ReadProgressStream(Stream stream) : base(stream)
        {
            // Length must be positive, which also requires the stream to report one, and the
            // stream must be readable.
            if (!(stream.Length > 0 && stream.CanRead))
            {
                throw new ArgumentException("Stream length is " + (stream?.Length.ToString() ?? "NULL") + ", " + (stream != null && stream.CanRead ? "can" : "can't") + " read.", nameof(stream));
            }
        }

        public event ProgressChangedEventHandler ProgressChanged;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int result = base.Read(buffer, offset, count);
            if (ProgressChanged != null)
            {
                // Position over Length: 512 of 1024 gives 50. The event fires only when this
                // exceeds the last reported value, so at most once per percent.
                var progress = (int)(Position * 100.0 / Length);
                if (progress > _lastProgress)
                {
                    _lastProgress = progress;
                    ProgressChanged(this, new ProgressChangedEventArgs(_lastProgress, null));
                }
            }
            return result;
        }
    }
}
