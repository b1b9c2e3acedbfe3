/*
 * Supplies the fixed names of the supported pivot control devices as plain strings.
 */
namespace CommonLib.HelperCode {
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class PivotControlDeviceTypes {
        /// <summary>
        /// Each read builds a new list, so a caller that edits its copy changes nothing for other
        /// callers.
        /// </summary>
        public List<string> DeviceList {
            get {
                return new List<string> {
                    // please DO NOT use translations in devices as they are used for serialization
                    "Valley TrackerLT",
                    "Valley TrackerSP",
                    "Valley Pro2",
                    "Valley Select2",
                    "Valley Base Station",
                    "AgSense Field Commander",
                    "AgSense Pivot Point",
                    "Reinke RPM Touch Screen",
                };
            }
        }
    }
}
