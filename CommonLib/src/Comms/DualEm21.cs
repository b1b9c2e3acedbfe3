/*
 * Reassembles serial text into sentences and turns checksummed PDLM1, PDLM2 and PDLMA sentences
 * into event objects. AddData buffers each chunk, cuts off complete pieces at line breaks or at a
 * following "$", and hands them to RetrieveNmeaString, which splits them into sentences and checks
 * prefix and checksum. PDLM1 and PDLM2 become DualEmPdlmString objects tagged 1 or 2, and PDLMA
 * becomes a DualEmPdlmAString. Both go out through the single DualEmPdlmStringEvent, so
 * subscribers must test the runtime type. All of this runs synchronously inside the AddData call.
 */
using System;
using System.Text;
using CommonLib.HelperCode;

namespace CommonLib.Comms {
    public class DualEm21 {
        public delegate void PDLM_EventHandler(
            object sender,
            DualEmString pdlmString);

        public event PDLM_EventHandler DualEmPdlmStringEvent;

        /// <summary>
        /// Holds text received but not yet emitted; between calls only the tail after the last cut
        /// point stays here.
        /// </summary>
        private StringBuilder cachedData = new StringBuilder();
        private readonly string[] dateTimeFormats = new string[]
            {"HHmmss", "HHmmss.ff", "HHmmss.fff"};

        private readonly IFormatProvider
            provider = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Example trace: buffer "xx$PDLM1,…*3A\r\n$PDL" loses "xx". The "\r" step emits
        /// "$PDLM1,…*3A" and keeps "\r\n$PDL". The "\n" step emits a lone "\r", which splits to
        /// nothing, and keeps "\n$PDL". The "$" step is skipped because the buffer no longer starts
        /// with "$", and the next call trims the "\n".
        /// </summary>
        public void AddData(string data)
        {
            cachedData.Append(data);
            // With no "$" anywhere the whole buffer is dropped, so text that arrives before any
            // sentence start is never kept.
            if (cachedData.ToString().IndexOf("$") >= 0) {
                // Drops anything before the first "$", including line breaks left at the front by
                // the previous call.
                cachedData.Remove(0, cachedData.ToString().IndexOf("$"));
                if (cachedData.ToString().IndexOf("\r") >= 0) {
                    // Cutting at the last "\r" lets several complete sentences in one chunk go out
                    // together; the "\r" itself stays at the front of the buffer.
                    string nmeaData = cachedData.ToString().Substring(0,
                        cachedData.ToString().LastIndexOf("\r"));
                    cachedData.Remove(0,
                        cachedData.ToString().LastIndexOf("\r"));
                    RetrieveNmeaString(nmeaData);
                }
                if (cachedData.ToString().IndexOf("\n") >= 0) {
                    string nmeaData = cachedData.ToString().Substring(0,
                        cachedData.ToString().LastIndexOf("\n"));
                    cachedData.Remove(0,
                        cachedData.ToString().LastIndexOf("\n"));
                    RetrieveNmeaString(nmeaData);
                }
                // Covers sentences without line endings: when the buffer starts with "$" and holds
                // another "$", everything before the last "$" is emitted and the last, possibly
                // partial, sentence is kept.
                if (cachedData.ToString().IndexOf("$") == 0 &&
                    cachedData.ToString().IndexOf("$", 1) >= 0) {
                    string nmeaData = cachedData.ToString().Substring(0,
                        cachedData.ToString().LastIndexOf("$"));
                    cachedData.Remove(0,
                        cachedData.ToString().LastIndexOf("$"));
                    RetrieveNmeaString(nmeaData);
                }
            }
            else
                cachedData = new StringBuilder();
        }

        /// <summary>
        /// Splitting on "\r", "\n" and "$" strips the sentence marker, so the checksum below runs
        /// over exactly the characters before "*". Pieces with another prefix or a wrong checksum
        /// are skipped without notice.
        /// </summary>
        private void RetrieveNmeaString(string nmeaData)
        {
            string[] nmeaStrings = nmeaData.Split(
                "\r\n$".ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string nmeaString in nmeaStrings) {
                // Requires "*" three characters from the end, that is exactly two checksum
                // characters, compared case-sensitively with the upper-case hex from
                // GetNMEAChecksum.
                if (nmeaString.StartsWith("PDLM1,") &&
                    nmeaString.Substring(nmeaString.Length - 3, 1) == "*") {
                    if (nmeaString.Substring(nmeaString.Length - 2, 2) ==
                        GetNMEAChecksum(nmeaString))
                        ProcessPDLMString(nmeaString, 1);
                }
                else if (nmeaString.StartsWith("PDLM2,") &&
                         nmeaString.Substring(nmeaString.Length - 3, 1) ==
                         "*") {
                    if (nmeaString.Substring(nmeaString.Length - 2, 2) ==
                        GetNMEAChecksum(nmeaString))
                        ProcessPDLMString(nmeaString, 2);
                }
                else if (nmeaString.StartsWith("PDLMA,") &&
                         nmeaString.Substring(nmeaString.Length - 3, 1) ==
                         "*") {
                    if (nmeaString.Substring(nmeaString.Length - 2, 2) ==
                        GetNMEAChecksum(nmeaString))
                        ProcessPDLMAString(nmeaString, 2);
                }
            }
        }

        /// <summary>
        /// After splitting on ',' and '*', field 1 is the time, fields 2–5 the four readings and
        /// the last field the checksum. The time is parsed as a number and truncated, so
        /// "123456.50" becomes MessageTime 123456. The event fires only if all five fields parse;
        /// one bad field drops the whole sentence.
        /// </summary>
        private void ProcessPDLMString(string sNMEAString, int index)
        {
            Console.WriteLine("sNMEAString " + index + " " + sNMEAString);
            string[] sfields = sNMEAString.Split(new char[] {',', '*'});

            DualEmPdlmString pdlmString = new DualEmPdlmString {
                ComputerTime = DateTime.Now
            };

            double timeField;
            if (double.TryParse(sfields[1],
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out timeField)) {
                pdlmString.MessageTime = (int)timeField;

                double doubleField;
                if (double.TryParse(sfields[2],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out doubleField)) {
                    pdlmString.Reading1 = doubleField;

                    if (double.TryParse(sfields[3],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out doubleField)) {
                        pdlmString.Reading1Inphase = doubleField;

                        if (double.TryParse(sfields[4],
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out doubleField)) {
                            pdlmString.Reading2 = doubleField;

                            if (double.TryParse(sfields[5],
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out doubleField)) {
                                pdlmString.Reading2Inphase = doubleField;

                                pdlmString.StringIndex = index;

                                if (DualEmPdlmStringEvent != null)
                                    DualEmPdlmStringEvent(this, pdlmString);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same all-or-nothing parse, with fields 1–4 becoming voltage, temperature, pitch
        /// and roll.
        /// </summary>
        private void ProcessPDLMAString(string sNMEAString, int index)
        {
            string[] sfields = sNMEAString.Split(new char[] {',', '*'});

            DualEmPdlmAString pdlmString = new DualEmPdlmAString {
                ComputerTime = DateTime.Now
            };

            double doubleField;
            if (double.TryParse(sfields[1],
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out doubleField)) {
                pdlmString.Voltage = doubleField;

                if (double.TryParse(sfields[2],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out doubleField)) {
                    pdlmString.Temperature = doubleField;

                    if (double.TryParse(sfields[3],
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out doubleField)) {
                        pdlmString.Pitch = doubleField;

                        if (double.TryParse(sfields[4],
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out doubleField)) {
                            pdlmString.Roll = doubleField;

                            if (DualEmPdlmStringEvent != null)
                                DualEmPdlmStringEvent(this, pdlmString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// XORs every character up to the first "*", skipping "$", and formats the byte as two
        /// upper-case hex digits; for "AB*" that is 0x41 ^ 0x42 = 0x03, giving "03".
        /// </summary>
        private string GetNMEAChecksum(string sNMEAString)
        {
            byte checksum = 0;
            string data = sNMEAString;

            // Ignore the "$" char, and start calculating the checksum
            // after the "$", until the "*" is reached.    
            // xor all chars    
            for (int i = 0; i < data.Length; i++) {
                char c = data[i];
                if (c == '$')
                    continue;
                if (c == '*')
                    break;
                checksum ^= Convert.ToByte(c);
            }

            return checksum.ToString("X2");
        }
    }
}
