using System;
using System.IO.Ports;
using System.Windows;

namespace CommonLib.Comms
{
    /// <summary>
    /// Shared part of the sensor ports: the serial port, a rolling log of what came in, the
    /// signal status and the reading event. Subclasses decode the text in HandleData.
    /// </summary>
    public abstract class SerialPortBase : DependencyObject
    {
        public delegate void SensorReadingEventHandler(object sender, object reading);

        /// <summary>
        /// Raised with each decoded reading.
        /// </summary>
        public event SensorReadingEventHandler SensorReadingEvent;

        protected SerialPort _serialPort;

        private DateTime _lastReadingTime = DateTime.Now;

        public string IncomingData { get; set; } = string.Empty;

        public Sensor_Status SensorStatus { get; set; } = new Sensor_Status();

        protected virtual void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (_serialPort.IsOpen)
            {
                HandleData(_serialPort.ReadExisting());
            }
        }

        protected virtual void HandleData(string readExisting)
        {
            IncomingData += readExisting;
        }

        protected void OnSensorReadingEvent(object reading)
        {
            SensorReadingEvent?.Invoke(this, reading);
        }

        /// <summary>
        /// A reading restarts the count; otherwise the status shows the whole seconds since the
        /// last one (5 or more reads as signal lost).
        /// </summary>
        protected void MonitorNmeaGgaFrequency(bool gotReading)
        {
            if (gotReading)
            {
                _lastReadingTime = DateTime.Now;
                SensorStatus.SecondsSinceLastReading = 0;
            }
            else
            {
                SensorStatus = new Sensor_Status
                {
                    SecondsSinceLastReading = (int)(DateTime.Now - _lastReadingTime).TotalSeconds
                };
            }
        }
    }

    /// <summary>
    /// Signal status of a sensor port.
    /// </summary>
    public class Sensor_Status : Data_Status
    {
    }
}
