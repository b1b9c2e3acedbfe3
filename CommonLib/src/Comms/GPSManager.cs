/*
 * Turns NMEA readings from one serial port into live GPS state for the tractor and up to three
 * implements. The constructor subscribes handlers to the port's events. GGA readings update
 * position, correction age and fix fields. VTG readings update speed and heading, GSA sets VDOP,
 * attitude readings set yaw, roll and pitch, and version readings fill the shared settings. Those
 * settings live in one static GPSConfiguration; a PropertyChanging hook on it shifts or reprojects
 * stored positions when offsets or the UTM zone change. Several handlers settle an Auto
 * iGradeVersion as soon as a message type reveals the receiver kind.
 */
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.Comms
{
    public class GPSManager : NotifyPropertyChanged
    {
        public const double LOW_SPEED_CUTOFF = 0.2;
        /// <summary>
        /// Values are in km/h. MinControlSpeedEffective returns the first value for every version
        /// except iGrade2, including Auto and ThirdParty.
        /// </summary>
        public static readonly double iGrade1MinControlSpeed = 0.8;
        public static readonly double iGrade2MinControlSpeed = 0.1;
        /// <summary>
        /// Raised by the GGA handler only when the state's hash changed, and once per state when
        /// XOffset, YOffset or ZOffset change.
        /// </summary>
        public delegate void ImplementChangedEvent(GPSManager sender, GPSState gps);

        public event ImplementChangedEvent ImplementUpdated;

        /// <summary>
        /// Builds one "$JD,ELEV" line carrying the raw UTM Z of each implement that has data, in
        /// the order 1, 2, 3. It sends that line twice, then the fixed offset lines three times
        /// each, all in a single write. For example, if only Implement1 and Implement3 have data,
        /// the line is "$JD,ELEV,z1,z3".
        /// </summary>
        public void SendZeroCommands()
        {
            var message = "$JD,ELEV";
            foreach (var implement in new [] { Implement1, Implement2, Implement3 })
            {
                if (implement.HasData)
                {
                    // Invariant culture keeps a period as the decimal separator whatever the
                    // machine's locale.
                    message += "," + implement.UtmPositionRaw.Z.ToString(CultureInfo.InvariantCulture);
                }
            }
            Port.Write(message + "\r\n" + message + "\r\n" +
                "$JD,APPLYOFFSET,0,1,mm,0,2,mm\r\n" +
                "$JD,APPLYOFFSET,0,1,mm,0,2,mm\r\n" +
                "$JD,APPLYOFFSET,0,1,mm,0,2,mm\r\n" + 
                "$JD,ZERO_OFFSET\r\n" +
                "$JD,ZERO_OFFSET\r\n" +
                "$JD,ZERO_OFFSET\r\n");
        }

        /// <summary>
        /// Gets the minimum speed necessary for control, in km/hr.
        /// </summary>
        public double MinControlSpeedEffective
        {
            get
            {
                if (Config.iGradeVersion != iGradeVersion.iGrade2)
                {
                    return iGrade1MinControlSpeed;
                }
                else
                {
                    return iGrade2MinControlSpeed;
                }
            }
        }

        /// <summary>
        /// In Parallel mode the result is the midpoint of Implement1 and Implement2, and only when
        /// both are populated. For example, (10,20,1) and (14,24,3) give (12,22,2). In every other
        /// mode it is Implement1's own point. The result is null when the needed states are not
        /// populated.
        /// </summary>
        public Point3D? Implement1UtmPositionZeroCalibrated
        {
            get
            {
                if (Config.ImplementConfiguration != ImplementConfiguration.Parallel)
                {
                    if (Implement1?.IsPopulated ?? false)
                    {
                        return Implement1.UtmPositionZeroCalibrated;
                    }
                }
                else
                {
                    if (Implement1?.IsPopulated ?? false)
                    {
                        if (Implement2?.IsPopulated ?? false)
                        {
                            var a = Implement1.UtmPositionZeroCalibrated;
                            var b = Implement2.UtmPositionZeroCalibrated;
                            return new Point3D((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Yields the tractor first, then the implements. This is the set the XOffset handler
        /// walks.
        /// </summary>
        public IEnumerable<GPSState> AllImplements
        {
            get
            {
                return (new[] { TractorGPS, Implement1, Implement2, Implement3 }).Where((GPSState i) => i != null);
            }
        }

        public NmeaReadingSerialPort Port { get; }
        public GPSState TractorGPS { get; } = new GPSState(Implement.Tractor);
        public GPSState Implement1 { get; } = new GPSState(Implement.Implement1);
        public GPSState Implement2 { get; } = new GPSState(Implement.Implement2);
        public GPSState Implement3 { get; } = new GPSState(Implement.Implement3);
        /// <summary>
        /// If no VTG has arrived for longer than this, GGA positions are used to estimate speed and
        /// heading instead.
        /// </summary>
        TimeSpan _vtgDropoutThreshold = TimeSpan.FromSeconds(2);

        private static GPSConfiguration _config = new GPSConfiguration();
        /// <summary>
        /// The settings are static, so every GPSManager shares them. The constructor's
        /// PropertyChanging handler attaches to whichever object Config holds at construction time.
        /// </summary>
        public static GPSConfiguration Config
        {
            get => _config;
            set => setStaticValue(ref _config, value);
        }

        /// <summary>
        /// Each setter goes through setValue, so changes raise property events. The offset and UTM
        /// changes are intercepted by GPSManager before the new value is stored.
        /// </summary>
        public class GPSConfiguration : NotifyPropertyChanged
        {
            [Obsolete("Backer property, do not use")] private double _xOffset;
            public double XOffset
            {
                get => _xOffset;
                set => setValue(ref _xOffset, value);
            }

            [Obsolete("Backer property, do not use")] private double _yOffset;
            public double YOffset
            {
                get => _yOffset;
                set => setValue(ref _yOffset, value);
            }

            [Obsolete("Backer property, do not use")] private double _zOffset;
            public double ZOffset
            {
                get => _zOffset;
                // A NaN Z offset is stored as 0, so NaN never reaches calibrated altitudes.
                set => setValue(ref _zOffset, double.IsNaN(value) ? 0 : value);
            }

            /// <summary>
            /// Starts at -1 with UtmNS null, so the first GGA always picks the zone and hemisphere
            /// from its own coordinates.
            /// </summary>
            [Obsolete("Backer property, do not use")] private int _utmZone = -1;

            public int UtmZone
            {
                get => _utmZone;
                set => setValue(ref _utmZone, value);
            }

            [Obsolete("Backer property, do not use")] private string _utmNS;
            public string UtmNS
            {
                get => _utmNS;
                set => setValue(ref _utmNS, value);
            }

            [Obsolete("Backer property, do not use")] public ImplementConfiguration isInline = ImplementConfiguration.Single;
            [Obsolete("Backer property, do not use")] private iGradeVersion _iGradeVersion;
            public iGradeVersion iGradeVersion
            {
                get => _iGradeVersion;
                set => setValue(ref _iGradeVersion, value);
            }

            [Obsolete("Backer property, do not use")] private string _iGradeSerial;
            public string iGradeSerial
            {
                get => _iGradeSerial;
                set => setValue(ref _iGradeSerial, value);
            }

            [Obsolete("Backer property, do not use")] private double _iGradeSoftwareVersion;
            public double iGradeSoftwareVersion
            {
                get => _iGradeSoftwareVersion;
                set => setValue(ref _iGradeSoftwareVersion, value);
            }

            [Obsolete("Backer property, do not use")] private double _iGradeHardwareVersion;
            public double iGradeHardwareVersion
            {
                get => _iGradeHardwareVersion;
                set => setValue(ref _iGradeHardwareVersion, value);
            }

            [Obsolete("Backer property, do not use")] private ImplementConfiguration _implementConfiguration;
            /// <summary>
            /// Parallel makes Implement1UtmPositionZeroCalibrated average two implements.
            /// </summary>
            public ImplementConfiguration ImplementConfiguration
            {
                get => _implementConfiguration;
                set => setValue(ref _implementConfiguration, value);
            }

            [Obsolete("Backer property, do not use")] private bool _dozerModeIsActive;
            /// <summary>
            /// When true, headings are taken raw instead of being smoothed by SmoothHeading.
            /// </summary>
            public bool DozerModeIsActive
            {
                get => _dozerModeIsActive;
                set => setValue(ref _dozerModeIsActive, value);
            }
        }

        /// <summary>
        /// Total count of unhandled lines ever received, while UnknownData keeps only the latest
        /// ten.
        /// </summary>
        int _unknownDataCount = 0;
        public List<string> UnknownData { get; } = new List<string>();
        public int UnknownDataCount
        {
            get => _unknownDataCount;
            private set => setValue(ref _unknownDataCount, value);
        }

        /// <summary>
        /// The dozer flag is written into the shared static Config, so it affects every instance,
        /// not just this one.
        /// </summary>
        public GPSManager(NmeaReadingSerialPort port, bool dozerModeIsActive = false)
        {
            Config.DozerModeIsActive = dozerModeIsActive;
            this.Port = port; port.OnNewGGA += (NmeaReadingSerialPort s, NmeaGGAReading read) =>
            {
                // A GGA from Implement1 while the version is Auto settles it to iGrade2.
                tryUpdateiGradeVersion(read);

                var gps = this.GetGPS(read.ImplementIndex);
                // The hash taken before and after all updates decides whether ImplementUpdated
                // fires for this reading.
                var oldHash = gps.GetHashCode();
                  
                updatePositionHeadingAndAltitude(gps, read);
                // The correction time is GPS time minus the differential age. For example,
                // 12:00:05 with an age of 3 s gives 12:00:02.
                if (!double.IsNaN(read.DifferentialTime))
                {
                    try
                    {
                        // AddSeconds throws if the result leaves DateTime's range; the reading
                        // then keeps its previous correction time.
                        gps.LastSeenCorrection = read.GpsTime.AddSeconds(-read.DifferentialTime);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        //do nothing...not a dramatic ending
                    }
                }
                else
                {
                    // With no differential age, the correction is marked as one hour old.
                    gps.LastSeenCorrection = read.GpsTime.AddSeconds(-3600);
                }
                
                // Stored negated, so an age of 3 becomes -3; NaN stays NaN.
                gps.DifferentialTime = -read.DifferentialTime;
                gps.GpsTime = read.GpsTime;
                gps.LocalTimeOfReading = read.LocalTimeOfReading;
                gps.FixQuality = read.FixQuality;
                gps.NumberOfSatellites = read.NumberOfSatellites;

                if (gps.GetHashCode() != oldHash) ImplementUpdated?.Invoke(this, gps);
            };
            // A GSA reading only sets VDOP and does not raise ImplementUpdated.
            port.OnNewGSA += new NmeaReadingSerialPort.NmeaEventHandler<NmeaGSAReading>((NmeaReadingSerialPort s, NmeaGSAReading read) =>
            {
                tryUpdateiGradeVersion(read);

                // No change message for GSA
                var gps = GetGPS(read.ImplementIndex);
                gps.VDOP = read.VDOP;
            });
            port.OnNewVTG += (NmeaReadingSerialPort s, NmeaVTGReading read) =>
            {
                tryUpdateiGradeVersion(read);

                var gps = GetGPS(read.ImplementIndex);
                // fromVtg makes updateHeadingAndSpeed clear caches and skip the GPS-time ordering
                // check, because VTG readings carry no GPS time.
                updateHeadingAndSpeed(gps, read.LocalTimeOfReading, read.GroundSpeed, true, read.Heading, fromVtg: true);
                // Local clock, compared with DateTime.Now in updatePositionHeadingAndAltitude to
                // detect VTG dropout.
                gps.LastSeenVTG = DateTime.Now;
            };
            port.OnUnhandledDataReceived += new NmeaReadingSerialPort.NmeaEventHandler<string>(delegate (NmeaReadingSerialPort sender, string e)
            {
                UnknownDataCount += 1;
                UnknownData.Add(e);
                while (UnknownData.Count > 10) UnknownData.RemoveAt(0);
                onPropertyChanged(nameof(UnknownData));
            });

            port.OnNewAttitude += delegate(NmeaReadingSerialPort s, NmeaAttitude read)
            {
                // Any attitude reading from any implement settles an Auto version to iGrade2.
                if (Config.iGradeVersion == iGradeVersion.Auto)
                {
                    Config.iGradeVersion = iGradeVersion.iGrade2;
                }

                var gps = GetGPS(read.ImplementIndex);
                {
                    gps.Yaw = read.Yaw;
                    gps.Roll = read.Roll;
                    gps.Pitch = read.Pitch;                    
                }
            };

            port.OnJdVersion += new NmeaReadingSerialPort.NmeaEventHandler<NmeaJdVersion>(delegate (NmeaReadingSerialPort sender, NmeaJdVersion ver)
            {
                if (ver.HardwareVersion != null)
                {
                    // A failed parse leaves 0, so the next version message logs the raw text
                    // again.
                    double.TryParse(ver.HardwareVersion, out var hwv);
                    // Telemetry is sent only while the stored version is still 0, which normally
                    // means the first report.
                    if (Config.iGradeHardwareVersion == 0)
                    {
                        Telemetry.Info("JD Ver", "HW Ver", ver.HardwareVersion);
                    }
                    Config.iGradeHardwareVersion = hwv;
                }
                if (ver.SoftwareVersion != null)
                {
                    double.TryParse(ver.SoftwareVersion, out var swv);
                    if (Config.iGradeSoftwareVersion == 0)
                    {
                        Telemetry.Info("JD Ver", "SW Ver", ver.SoftwareVersion);
                    }
                    Config.iGradeSoftwareVersion = swv;
                }

                if (Config.iGradeVersion == iGradeVersion.Auto)
                {
                    // Removing the handler before adding it keeps repeated version messages from
                    // attaching the StarFire detector more than once.
                    port.OnDataReceived -= port_OnDataReceivedDetectStarfire;
                    port.OnDataReceived += port_OnDataReceivedDetectStarfire;
                }

                if (ver.Serial != null)
                {
                    Config.iGradeSerial = ver.Serial;
                }
            });

            // PropertyChanging supplies the old and new values before the change is stored.
            // Calibrated positions are shifted by the difference instead of being recomputed. For
            // example, XOffset going from 1.5 to 2.0 moves a calibrated X of 101.5 to 102.0.
            Config.PropertyChanging += new PropertyChangingEventHandler((string propertyName, object oldVal, object newVal) =>
            {
                switch (propertyName)
                {
                    case nameof(GPSConfiguration.XOffset):
                        // Walks AllImplements, which includes TractorGPS. The YOffset and ZOffset
                        // cases walk only the three implements.
                        foreach (var x in this.AllImplements)
                        {
                            x.ClearPositionCaches();
                            var zpx = x.UtmPositionZeroCalibrated.X - (double)oldVal + (double)newVal;
                            x.UtmPositionZeroCalibrated = new System.Windows.Media.Media3D.Point3D(zpx, x.UtmPositionZeroCalibrated.Y, x.UtmPositionZeroCalibrated.Z);
                            ImplementUpdated?.Invoke(this, x);
                        }
                        break;
                    case nameof(GPSConfiguration.YOffset):
                        foreach (var x in (new[] { Implement1, Implement2, Implement3 }).Where((GPSState i) => i != null))
                        {
                            x.ClearPositionCaches();
                            var zpy = x.UtmPositionZeroCalibrated.Y - (double)oldVal + (double)newVal;
                            x.UtmPositionZeroCalibrated = new System.Windows.Media.Media3D.Point3D(x.UtmPositionZeroCalibrated.X, zpy, x.UtmPositionZeroCalibrated.Z);
                            ImplementUpdated?.Invoke(this, x);
                        }
                        break;
                    case nameof(GPSConfiguration.ZOffset):
                        foreach (var x in (new[] { Implement1, Implement2, Implement3 }).Where((GPSState i) => i != null))
                        {
                            x.ClearPositionCaches();
                            var zpz = x.UtmPositionZeroCalibrated.Z - (double)oldVal + (double)newVal;
                            x.UtmPositionZeroCalibrated = new System.Windows.Media.Media3D.Point3D(x.UtmPositionZeroCalibrated.X, x.UtmPositionZeroCalibrated.Y, zpz);
                            ImplementUpdated?.Invoke(this, x);
                        }
                        break;
                    // A zone or hemisphere change reprojects each implement's stored latitude and
                    // longitude using the values currently in Config. It keeps the raw Z, rebuilds
                    // the calibrated point, and raises no ImplementUpdated.
                    case nameof(GPSConfiguration.UtmNS):
                    case nameof(GPSConfiguration.UtmZone):
                        foreach (var x in (new[] { Implement1, Implement2, Implement3 }).Where((GPSState i) => i != null))
                        {
                            x.UtmPositionRaw = CoordsConvert.ConvertLlToUtm(x.Latitude, x.Longitude, Config.UtmZone, Config.UtmNS).To3D(x.UtmPositionRaw.Z);
                            x.UtmPositionZeroCalibrated = new Point3D(
                                x.UtmPositionRaw.X + Config.XOffset,
                                x.UtmPositionRaw.Y + Config.YOffset,
                                x.AltitudeZeroCalibrated + Config.ZOffset);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Attached only after a version message arrives in Auto mode. The first line starting with
        /// "StarFire " then marks the receiver as ThirdParty.
        /// </summary>
        void port_OnDataReceivedDetectStarfire(NmeaReadingSerialPort sender, string line)
        {
            if (line.StartsWith("StarFire ") && (Config.iGradeVersion == iGradeVersion.Auto))
            {
                Config.iGradeVersion = iGradeVersion.ThirdParty;
            }
        }

        /// <summary>
        /// Projects a reading into the current UTM zone, applies the configured offsets, and stores
        /// the result on the state. When VTG has gone quiet, it first estimates speed and heading
        /// from the previous position.
        /// </summary>
        private void updatePositionHeadingAndAltitude(GPSState gps, ICanUpdatePositionAndHeading read)
        {
            int theUtm = CoordsConvert.GetUtmZone(read.LatitudeDD, read.LongitudeDD);
            // The zone is re-picked only when the reading is two or more zones away, or when no
            // hemisphere is set yet. For example, with zone 32, a reading in 33 is still projected
            // into 32, while one in 34 switches.
            if (Math.Abs(Config.UtmZone - theUtm) >= 2 || Config.UtmNS == null) // Update the UTM symbol for southern hemisphere
            {
                // The hemisphere is set with events suppressed, so the reprojection in the
                // PropertyChanging handler runs only once, when UtmZone is set.
                using (Config.SuppressPropertyChangeEvents())
                {
                    Config.UtmNS = CoordsConvert.GetUtmNS(read.LatitudeDD, 0);                    
                }
                Config.UtmZone = theUtm; //Order matters, Zone must change after NS. Reversing order will make UTMZone 2 coordinates 800kms away
            }
            var posUtm = CoordsConvert.ConvertLlToUtm(read.LatitudeDD, read.LongitudeDD, Config.UtmZone, Config.UtmNS).To3D(read.Altitude);
            Point3D posUtmZeroCalibrated = new System.Windows.Media.Media3D.Point3D(
                posUtm.X + Config.XOffset,
                posUtm.Y + Config.YOffset,
                read.Altitude + Config.ZOffset);

            // A zero previous raw position means no position has been stored yet, so no estimate
            // is made from it.
            if (DateTime.Now - gps.LastSeenVTG > _vtgDropoutThreshold && gps.UtmPositionRaw != default(Point3D))
            {   //If there is no recent VTG line, guess speed on distance and time, 
                //but don't use that when the UTM is unknown (don't compute with big distances)
                double estSpeed = (gps.UtmPositionRaw - posUtm).Length / read.GpsTime.Subtract(gps.GpsTime).TotalSeconds * 3.6;
                double estTrack;
                bool hasTrack = gps.EstimateHeadingByDistance(posUtm, out estTrack);

                // gps.GpsTime still holds the previous reading's time here, because the GGA
                // handler updates it only after this method returns.
                updateHeadingAndSpeed(gps, read.GpsTime, estSpeed, hasTrack, estTrack, false);
            }
            else gps.ClearPositionCaches();    //only Clears cache if estimate does not run

            // These are written after the estimate, because the estimate needs the previous
            // position.
            gps.Latitude = read.LatitudeDD;
            gps.Longitude = read.LongitudeDD;
            gps.UtmPositionRaw = posUtm;
            gps.UtmPositionZeroCalibrated = posUtmZeroCalibrated;
        }

        /// <summary>
        /// Moves the heading 40% of the way toward the new value and normalises the result to
        /// 0–360. For example, a 10° difference from 90° gives 94°.
        /// </summary>
        public static double SmoothHeading(double oldHeading, double newHeading)
        {
            newHeading = AngleCalcs.DifferenceBetweenAngles(oldHeading, newHeading) * 0.4 + oldHeading;
            newHeading = AngleCalcs.NormalizeAngle0To360(newHeading);
            return newHeading;
        }

        /// <summary>
        /// Only populated states are reset; the others are left as they are.
        /// </summary>
        public void resetAllGpsLatLon()
        {
            foreach (var gps in AllImplements)
            {
                if (gps != null)
                {
                    if (gps.IsPopulated)
                    {
                        gps.resetLatLon();
                    }
                }
            }
        }

        /// <summary>
        /// Caches are cleared for VTG readings, for readings older than the stored GPS time, and
        /// for finite speeds of 100 km/h or more. Speed is stored only within 0 to under 100.
        /// Heading changes only when there is a heading, speed is positive and either under 100 or
        /// infinite, and the reading is from VTG or not older. For example, 120 km/h clears the
        /// caches and changes nothing else. Returns the heading it applied, or the passed value
        /// when nothing was applied.
        /// </summary>
        double updateHeadingAndSpeed(GPSState gps, DateTime readGpsTime, double speedKMH, bool hasHeading, double newHeading = 0, bool fromVtg = false)
        {
            if (fromVtg || readGpsTime < gps.GpsTime || speedKMH >= 100 && !double.IsInfinity(speedKMH))
            {
                gps.ClearPositionCaches();
            }

            if (0 <= speedKMH && speedKMH < 100)
            {
                gps.Speed = speedKMH;
            }

            if (speedKMH > 0)
            {
                if (speedKMH < 100 || double.IsInfinity(speedKMH))
                {
                    if (fromVtg || readGpsTime >= gps.GpsTime)
                    {
                        if (hasHeading)
                        {
                            if (Config.DozerModeIsActive)
                            {
                                gps.Heading = newHeading;
                            }
                            else
                            {
                                newHeading = SmoothHeading(gps.Heading, newHeading);
                                gps.Heading = newHeading;
                            }
                        }
                    }
                }
            }
            return newHeading;
        }

        /// <summary>
        /// Only a reading tagged Implement1 settles an Auto version here.
        /// </summary>
        private static void tryUpdateiGradeVersion(IHasImplementIndex read)
        {
            if (Config.iGradeVersion == iGradeVersion.Auto)
            {
                if (read.ImplementIndex == Implement.Implement1)
                {
                    Config.iGradeVersion = iGradeVersion.iGrade2;
                }
            }
        }

        /// <summary>
        /// Tractor readings map to TractorGPS only under iGrade2; otherwise they land on
        /// Implement1. Passing iGrade or an undefined value throws.
        /// </summary>
        public GPSState GetGPS(Implement implementIndex)
        {
            switch (implementIndex)
            {
                case Implement.iGrade:
                    throw new NotSupportedException();
                case Implement.Tractor:
                    if (Config.iGradeVersion == iGradeVersion.iGrade2)
                    {
                        return TractorGPS;
                    }
                    else
                    {
                        return Implement1;
                    }
                case Implement.Implement1:
                    return Implement1;
                case Implement.Implement2:
                    return Implement2;
                case Implement.Implement3:
                    return Implement3;
                default:
                    throw new IndexOutOfRangeException("Unknown GPS implement " + implementIndex.ToString());
            }
        }
    }
}
