using System;
using System.IO.Ports;
using System.Text;

namespace CommonLib.Comms
{
    /// <summary>
    /// Splits the text from a GPS receiver into lines and raises an event for each sentence it
    /// understands (GGA, GSA, VTG, JD attitude and version lines); every line is also raised as
    /// OnDataReceived, and lines nothing understands as OnUnhandledDataReceived.
    /// </summary>
    public class NmeaReadingSerialPort
    {
        public delegate void NmeaEventHandler<T>(NmeaReadingSerialPort sender, T e);

        public event NmeaEventHandler<NmeaGGAReading> OnNewGGA;
        public event NmeaEventHandler<NmeaGSAReading> OnNewGSA;
        public event NmeaEventHandler<NmeaVTGReading> OnNewVTG;
        public event NmeaEventHandler<NmeaAttitude> OnNewAttitude;
        public event NmeaEventHandler<NmeaJdVersion> OnJdVersion;
        public event NmeaEventHandler<string> OnUnhandledDataReceived;
        public event NmeaEventHandler<string> OnDataReceived;

        private readonly SerialPort _serialPort;
        private readonly StringBuilder _buffer = new StringBuilder();

        /// <summary>
        /// Reads from the port as data arrives; with no port, text is given through AddData.
        /// </summary>
        public NmeaReadingSerialPort(SerialPort serialPort = null)
        {
            _serialPort = serialPort;
            if (_serialPort != null)
            {
                _serialPort.DataReceived += (s, e) => AddData(_serialPort.ReadExisting());
            }
        }

        public void Write(string text)
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Write(text);
            }
        }

        /// <summary>
        /// Adds received text; each complete line (ended by CR or LF) is handled, and the rest is
        /// kept for the next call.
        /// </summary>
        public void AddData(string data)
        {
            string[] lines;
            lock (_buffer)
            {
                _buffer.Append(data);
                var text = _buffer.ToString();
                var end = text.LastIndexOfAny(new[] { '\r', '\n' });
                if (end < 0)
                {
                    return;
                }
                _buffer.Remove(0, end + 1);
                lines = text.Substring(0, end).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            foreach (var line in lines)
            {
                handleLine(line.Trim());
            }
        }

        private void handleLine(string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            OnDataReceived?.Invoke(this, line);
            try
            {
                if (isSentence(line, "GGA"))
                {
                    var reading = NmeaGGAReading.FromString(line, true);
                    if (reading != null)
                    {
                        OnNewGGA?.Invoke(this, reading);
                    }
                    return;
                }
                if (isSentence(line, "GSA"))
                {
                    var reading = NmeaGSAReading.FromString(line);
                    if (reading != null)
                    {
                        OnNewGSA?.Invoke(this, reading);
                    }
                    return;
                }
                if (isSentence(line, "VTG"))
                {
                    var reading = NmeaVTGReading.FromString(line, true);
                    if (reading != null)
                    {
                        OnNewVTG?.Invoke(this, reading);
                    }
                    return;
                }
                if (line.StartsWith("$JD,ATTITUDE"))
                {
                    OnNewAttitude?.Invoke(this, NmeaAttitude.FromString(line));
                    return;
                }
                if (NmeaJdVersion.IsVersionString(line))
                {
                    OnJdVersion?.Invoke(this, NmeaJdVersion.FromString(line));
                    return;
                }
            }
            catch (Exception)
            {
                // A sentence that does not parse is passed on as unhandled below.
            }
            OnUnhandledDataReceived?.Invoke(this, line);
        }

        /// <summary>
        /// "$GPGGA,...", "$GNGGA,..." and the "$JD,GPGGA1,..." forms all name GGA after a talker
        /// id.
        /// </summary>
        private static bool isSentence(string line, string type)
        {
            var header = line.StartsWith("$JD,") ? line.Substring(4) : line.TrimStart('$');
            return header.Length >= 5 && header.Substring(2).StartsWith(type);
        }
    }
}
