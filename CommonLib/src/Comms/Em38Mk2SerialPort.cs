/*
 * Turns raw serial bytes from the device into sensor readings. Each data-received event is moved
 * onto the dispatcher thread, where the bytes are rewritten as comma-separated hex pairs, appended
 * to a bounded text log and fed to an Em38Mk2 decoder. Each frame the decoder raises comes back
 * through its event, is copied into an Em38Mk2Reading and published through OnSensorReadingEvent.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;

namespace CommonLib.Comms;

public class Em38Mk2SerialPort : SerialPortBase
{
    public delegate void NoArgDelegate();

    public static readonly DependencyProperty CurrentEm38Mk2StringProperty = DependencyProperty.Register(
        "CurrentEm38Mk2String", typeof(Em38Mk2String), typeof(Em38Mk2SerialPort),
        new UIPropertyMetadata());

    private readonly DispatcherTimer _ggaMonitor = new DispatcherTimer();

    private readonly Em38Mk2 _geonicsEM38MK2 = new Em38Mk2();

    public Em38Mk2SerialPort()
    {
        _geonicsEM38MK2.Em38Mk2StringEvent += _dualEm21_Em38Mk2StringEvent;
    }

    private void _dualEm21_Em38Mk2StringEvent(object sender, Em38Mk2String em38Mk2String)
    {
        ParseEm38Mk2String(em38Mk2String);
    }

    protected override void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Reading and decoding are queued onto the dispatcher thread rather than run on the serial
        // port's event thread.
        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new NoArgDelegate(() =>
            {
                if (_serialPort.IsOpen)
                {
                    var sp = (SerialPort)sender;
                    var inBuf = new byte[sp.BytesToRead];
                    sp.Read(inBuf, 0, inBuf.Length);

                    // Bytes 0x54 and 0x0A become "54-0A" and then "54,0A", the comma-separated
                    // token form that the decoder splits on and scans for a "54" start token.
                    HandleData(BitConverter.ToString(inBuf).Replace("-", ","));
                }
            }
        ));
    }

    public Em38Mk2String CurrentEm38Mk2String
    {
        get => (Em38Mk2String)GetValue(CurrentEm38Mk2StringProperty);
        set => SetValue(CurrentEm38Mk2StringProperty, value);
    }

    protected override void HandleData(string readExisting)
    {
        // Once the log is past 1000 characters, as many characters are dropped from the front as
        // arrive, capped at 995: holding 1010 and adding 30 drops 30 and stays at 1010.
        if (IncomingData.Length > 1000)
        {
            var startPos = readExisting.Length > 1000 ? 995 : readExisting.Length;
            IncomingData = IncomingData.Substring(startPos) + readExisting;
        }
        else
        {
            IncomingData += readExisting;
        }

        this._geonicsEM38MK2.AddData(readExisting);
    }

    private void ParseEm38Mk2String(Em38Mk2String nmeaReading)
    {
        this.SensorStatus = new Sensor_Status { SecondsSinceLastReading = 0 };
        var reading = new Em38Mk2Reading
        {
            ComputerTime = nmeaReading.ComputerTime,
            Reading1 = nmeaReading.Reading1,
            Reading1Inphase = nmeaReading.Reading1Inphase,
            Reading2 = nmeaReading.Reading2,
            Reading2Inphase = nmeaReading.Reading2Inphase,
            Temperature = nmeaReading.Temperature,
            Marker = nmeaReading.Marker,
            Mode = nmeaReading.Mode
        };


        OnSensorReadingEvent(reading);

        MonitorNmeaGgaFrequency(true);
    }
}
