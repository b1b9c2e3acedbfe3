/*
 * Parses a GSA satellite sentence into a fix mode, up to twelve satellite numbers and three
 * dilution values, and writes it back as comma-separated text; it accepts plain "$GPGSA" or a
 * "$JD,GPGSA" variant numbered 1–3. FromString returns null rather than throwing on any structural
 * or numeric failure. Empty satellite slots are kept as short.MinValue, which ToString turns back
 * into empty fields.
 */
using System;
using System.Text;
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms {
    public class NmeaGSAReading : IHasImplementIndex {
        public DateTime LocalTimeOfReading { get; set; }

        public string DimensionMode { get; set; }

        public GSAFixMode FixMode { get; set; }

        /// <summary>
        /// FromString always fills all 12 entries; short.MinValue marks an empty or unparsable
        /// slot.
        /// </summary>
        public short[] Satellites { get; set; }

        public double PDOP { get; set; }

        public double HDOP { get; set; }

        public double VDOP { get; set; }

        public Implement ImplementIndex { get; set; }

        /// <summary>
        /// Expects Satellites to be set. Example: satellites 20 and 19 followed by ten MinValue
        /// entries, mode "A", fix 3 and all DOPs at 1.0 give "&lt;local
        /// time&gt;,A,3,20,19,,,,,,,,,,,1,1,1", since 1.0 formats as "1". The first field is
        /// LocalTimeOfReading, not the sentence header.
        /// </summary>
        public override string ToString()
        {
            //$GPGSA,A,3,20,19,,,,,,,,,,,1.0,1.0,1.0*32
            var sb = new StringBuilder();
            sb.Append(LocalTimeOfReading+ ",");
            sb.Append(DimensionMode + ",");
            sb.Append(((int) FixMode).ToString(System.Globalization
                .CultureInfo.InvariantCulture) + ",");
            // Pads to 12 satellite fields even when the array is shorter, so the DOP values always
            // land in the same columns.
            for (var i = 0; i < 12; i++) {
                if (i < Satellites.Length) {
                    sb.Append(Satellites[i] == short.MinValue
                        ? ","
                        : Satellites[i].ToString(
                              System.Globalization
                                  .CultureInfo.InvariantCulture) + ",");
                } else {
                    sb.Append(",");
                }
            }

            sb.Append(PDOP.ToString(System.Globalization
                .CultureInfo.InvariantCulture) + ",");
            sb.Append(HDOP.ToString(System.Globalization
                .CultureInfo.InvariantCulture) + ",");
            sb.Append(VDOP.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static NmeaGSAReading FromString(string nmeaString)
        {
            // "$GPGSA,...*<checksum>\r\n"
            var index = 0;
            // Example: "$JD,GPGSA3,A,3,…" gets index 3 and is rewritten to "$GPGSA,A,3,…". Other
            // "$JD," forms keep the extra "$JD" field, so the count check below returns null.
            if (nmeaString.StartsWith("$JD,GPGSA")) {
                for (var i = 1; i <= 3; ++i) {
                    if (nmeaString.StartsWith("$JD,GPGSA" + i + ",")) {
                        index = i;
                        nmeaString = nmeaString.Replace(
                            "$JD,GPGSA" + i + ",",
                            "$GPGSA,"); // Splitting is easier if we equalize
                        break;
                    }
                }
            }

            // Splitting on '*' as well gives 19 values: 0 header, 1 mode, 2 fix mode, 3–14
            // satellites, 15 PDOP, 16 HDOP, 17 VDOP, and 18 the checksum text, which is not read.
            var values = nmeaString.Split(new[] {',', '*'});

            if (values.Length != 19) {
                return null; //Unfortunately, this keeps happening too often
            }

            // DimensionMode keeps the received text as it is, for example "A".
            var nmeaReading = new NmeaGSAReading {
                LocalTimeOfReading = DateTime.Now,
                ImplementIndex = (Implement) index,
                DimensionMode = values[1]
            };

            int fixMode;
            // Fix mode and all three DOPs must parse or the method returns null; satellite fields
            // never cause a failure.
            if (int.TryParse(values[2], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out fixMode)) {
                nmeaReading.FixMode = (GSAFixMode) fixMode;

                nmeaReading.Satellites = new short[12];
                // A blank slot and a value that is non-numeric or outside the short range both end
                // up as short.MinValue, so the two cannot be told apart afterwards.
                nmeaReading.Satellites[0] =
                    (string.IsNullOrWhiteSpace(values[3])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[3]));
                nmeaReading.Satellites[1] =
                    (string.IsNullOrWhiteSpace(values[4])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[4]));
                nmeaReading.Satellites[2] =
                    (string.IsNullOrWhiteSpace(values[5])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[5]));
                nmeaReading.Satellites[3] =
                    (string.IsNullOrWhiteSpace(values[6])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[6]));
                nmeaReading.Satellites[4] =
                    (string.IsNullOrWhiteSpace(values[7])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[7]));
                nmeaReading.Satellites[5] =
                    (string.IsNullOrWhiteSpace(values[8])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[8]));
                nmeaReading.Satellites[6] =
                    (string.IsNullOrWhiteSpace(values[9])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[9]));
                nmeaReading.Satellites[7] =
                    (string.IsNullOrWhiteSpace(values[10])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[10]));
                nmeaReading.Satellites[8] =
                    (string.IsNullOrWhiteSpace(values[11])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[11]));
                nmeaReading.Satellites[9] =
                    (string.IsNullOrWhiteSpace(values[12])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[12]));
                nmeaReading.Satellites[10] =
                    (string.IsNullOrWhiteSpace(values[13])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[13]));
                nmeaReading.Satellites[11] =
                    (string.IsNullOrWhiteSpace(values[14])
                        ? short.MinValue
                        : convertToInt16OrMinValue(values[14]));

                double pdop;
                if (double.TryParse(values[15],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out pdop)) {
                    nmeaReading.PDOP = pdop;

                    double hdop;
                    if (double.TryParse(values[16],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out hdop)) {
                        nmeaReading.HDOP = hdop;

                        double vdop;
                        if (double.TryParse(values[17],
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out vdop)) {
                            nmeaReading.VDOP = vdop;

                            return nmeaReading;
                        }
                    }
                }
            }

            return null;
        }

        private static short convertToInt16OrMinValue(string val)
        {
            short num;
            if (short.TryParse(val,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out num))
                return num;
            return short.MinValue;
        }
    }
}
