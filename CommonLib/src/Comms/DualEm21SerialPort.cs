/*
 * Connects a serial port to the DualEm21 parser and turns its PDLM sentences into sensor readings.
 * Received text is read on the dispatcher thread, appended to a capped IncomingData log and fed to
 * DualEm21, whose event calls parseDualEmPdlmString. For type 1 each PDLM1 sentence is a complete
 * reading. For other types a PDLM1 sentence is held in CurrentDualEmPdlmString until a PDLM2 with
 * the same message time arrives, and the two are merged. Once any PDLMA sentence has been seen,
 * readings wait in CurrentDualEm21Reading until the next PDLMA adds voltage, temperature, pitch
 * and roll.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms {
    public class DualEm21SerialPort : SerialPortBase {
        public delegate void NoArgDelegate();

        /// <summary>
        /// Holds the last PDLM1 sentence waiting for its PDLM2 partner; as a dependency property it
        /// must be read and written on the dispatcher thread.
        /// </summary>
        public static readonly DependencyProperty
            CurrentDualEmPdlmStringProperty = DependencyProperty.Register(
                "CurrentDualEmPdlmString",
                typeof (DualEmPdlmString),
                typeof (DualEm21SerialPort),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Latest assembled reading; once auxiliary data is present, this is the object the next
        /// PDLMA sentence completes and raises.
        /// </summary>
        public static readonly DependencyProperty
            CurrentDualEm21ReadingProperty = DependencyProperty.Register(
                "CurrentDualEm21Reading",
                typeof (PdlmReading),
                typeof (DualEm21SerialPort),
                new PropertyMetadata(null));

        private readonly DispatcherTimer _ggaMonitor = new DispatcherTimer();

        private readonly DualEm21 _dualEm21 = new DualEm21();

        /// <summary>
        /// Set by the first PDLMA sentence and never cleared in this class; from then on readings
        /// wait for PDLMA instead of being raised as soon as their PDLM data is complete.
        /// </summary>
        private bool _auxilaryStringIsPresent;

        /// <summary>
        /// Selects the pairing mode: 1 means PDLM1 alone is a full reading, and any other value
        /// expects PDLM1 and PDLM2 pairs.
        /// </summary>
        private int _dualEmType {
            get;
            set;
        }

        public DualEm21SerialPort(int dualEmType)
        {
            _dualEmType = dualEmType;
            _dualEm21.DualEmPdlmStringEvent +=
                delegate(object s, DualEmString pdlmString) {
                    parseDualEmPdlmString(pdlmString);
                }; 
        }

        /// <summary>
        /// Runs on the serial port's worker thread, so the read is queued to the dispatcher; the
        /// IsOpen check covers a port closed between the event and the queued call.
        /// </summary>
        protected override void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new NoArgDelegate(() => {
                    if (_serialPort.IsOpen)
                        HandleData(_serialPort.ReadExisting());
                }));
        }

        public DualEmPdlmString CurrentDualEmPdlmString {
            get {
                return (DualEmPdlmString) GetValue(CurrentDualEmPdlmStringProperty);
            }

            set {
                SetValue(CurrentDualEmPdlmStringProperty, value);
            }
        }

        public PdlmReading CurrentDualEm21Reading {
            get {
                return (PdlmReading) GetValue(CurrentDualEm21ReadingProperty);
            }

            set {
                SetValue(CurrentDualEm21ReadingProperty, value);
            }
        }

        /// <summary>
        /// Worked numbers: with 1,200 cached characters and a 50-character chunk, 50 are dropped
        /// from the front and 50 appended, so the log stays at 1,200. A chunk over 1,000 characters
        /// drops 995 instead. The trim only starts once the log is past 1,000 characters.
        /// </summary>
        protected override void HandleData(string readExisting)
        {
            if (IncomingData.Length > 1000) // keep a limited set of data
            {
                var trimLength = readExisting.Length > 1000
                    ? 995
                    : readExisting.Length; // prevent trim from dropping existing new data
                IncomingData = IncomingData.Substring(trimLength) + readExisting;
            }
            else
                IncomingData += readExisting;

            // DualEm21 keeps its own buffer and splits the lines, so it receives only the new chunk.
            _dualEm21.AddData(readExisting);
        }

        private void parseDualEmPdlmString(DualEmString dualEmString)
        {
            Console.WriteLine("dualEmString " + dualEmString.ToString());
            if (dualEmString is DualEmPdlmString) {
                var pdlmString = dualEmString as DualEmPdlmString;
                if (pdlmString.StringIndex == 1) {
                    //at this point there is no auxilary (temperature) data

                    if (_dualEmType == 1) {
                        SensorStatus = new Sensor_Status {
                            SecondsSinceLastReading = 0 //Signal is good
                        };
                        PdlmReading pdlmReading =
                            new PdlmReading(_dualEmType) {
                                ComputerTime = pdlmString.ComputerTime,
                                MessageTime = pdlmString.MessageTime,
                                Reading1 = pdlmString.Reading1,
                                Reading1Inphase =
                                    pdlmString.Reading1Inphase,
                                Reading2 = pdlmString.Reading2,
                                Reading2Inphase =
                                    pdlmString.Reading2Inphase
                            };
                        CurrentDualEm21Reading = pdlmReading;
                        if (!_auxilaryStringIsPresent)
                            OnSensorReadingEvent(pdlmReading);
                    } else {
                        // For other types, keep PDLM1 so the following PDLM2 can be merged with
                        // it.
                        Console.WriteLine("1 CurrentDualEmPdlmString " + pdlmString.MessageTime);
                        CurrentDualEmPdlmString = pdlmString;
                    }
                }
                else {
                    // A PDLM2 sentence is merged only with a cached PDLM1 that has the same
                    // MessageTime; with nothing cached it is dropped, and a mismatch is only
                    // logged. For type 1 this class never sets CurrentDualEmPdlmString, so PDLM2
                    // is ignored while that stays null.
                    if (CurrentDualEmPdlmString != null) {
                        if (CurrentDualEmPdlmString.MessageTime ==
                            pdlmString.MessageTime
                        ) {
                            SensorStatus = new Sensor_Status {
                                SecondsSinceLastReading = 0 //Signal is good
                            };
                            // The PDLM1 values fill Reading1 and Reading2, and the PDLM2 values
                            // fill Reading3 and Reading4.
                            PdlmReading pdlmReading =
                                new PdlmReading(_dualEmType) {
                                    ComputerTime =
                                        CurrentDualEmPdlmString.ComputerTime,
                                    MessageTime =
                                        CurrentDualEmPdlmString.MessageTime,
                                    Reading1 =
                                        CurrentDualEmPdlmString.Reading1,
                                    Reading1Inphase =
                                        CurrentDualEmPdlmString
                                            .Reading1Inphase,
                                    Reading2 =
                                        CurrentDualEmPdlmString.Reading2,
                                    Reading2Inphase =
                                        CurrentDualEmPdlmString
                                            .Reading2Inphase,
                                    Reading3 = pdlmString.Reading1,
                                    Reading3Inphase =
                                        pdlmString.Reading1Inphase,
                                    Reading4 = pdlmString.Reading2,
                                    Reading4Inphase =
                                        pdlmString.Reading2Inphase
                                };
                            // Without auxiliary data the merged reading is raised now and not
                            // stored; with it, the reading is stored to wait for PDLMA.
                            if (!_auxilaryStringIsPresent)
                                OnSensorReadingEvent(pdlmReading);
                            else {
                                Console.WriteLine("2 CurrentDualEm21Reading " + pdlmReading.MessageTime);
                                CurrentDualEm21Reading = pdlmReading;
                            }
                        } else {
                            Console.WriteLine("Mismatched Msg Time = " + CurrentDualEmPdlmString.MessageTime + "," + pdlmString.MessageTime);
                        }
                    }
                }
            }
            else if (dualEmString is DualEmPdlmAString) {
                // The flag is set even when no reading is waiting, so later readings are held for
                // PDLMA.
                _auxilaryStringIsPresent = true;
                if (CurrentDualEm21Reading != null) {
                    var pdlmString = dualEmString as DualEmPdlmAString;
                    // Updates the stored reading in place and raises that same object, so it is
                    // raised again by each PDLMA that arrives before a new reading replaces it.
                    CurrentDualEm21Reading.Voltage = pdlmString.Voltage;
                    CurrentDualEm21Reading.Temperature =
                        pdlmString.Temperature;
                    CurrentDualEm21Reading.Pitch = pdlmString.Pitch;
                    CurrentDualEm21Reading.Roll = pdlmString.Roll;

                    Console.WriteLine("3 CurrentDualEm21Reading " + CurrentDualEm21Reading.MessageTime);

                    OnSensorReadingEvent(CurrentDualEm21Reading);
                }
            }

            // Called after every string DualEm21 delivers, whether or not a reading was raised.
            MonitorNmeaGgaFrequency(true);
        }
    }
}
