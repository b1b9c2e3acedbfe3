/*
 * Holds application-wide settings in one object, created once at type load and reached through
 * Instance. The path properties build folders under the common application data folder and create
 * them on read if missing. GlobalSettingsPath and TciPath recompute on every read, while TempPath
 * and ErrorLogsPath cache their path in a field. The remaining properties are plain defaults for
 * units, classification, page layout, serial port and the last grower, farm and field strings.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;

namespace CommonLib.HelperCode
{
    public sealed class GlobalProperties
    {
        /// <summary>
        /// Retrieves the single instance of this class (singleton pattern).
        /// </summary>
        public static GlobalProperties Instance { get; } = new GlobalProperties();

        /// <summary>
        /// Static, so it is shared by all code rather than held on Instance; an empty value tells
        /// the TempPath getter to build the default path and create its folder.
        /// </summary>
        private static string _tempPath = string.Empty;

        public string GlobalSettingsPath
        {
            get
            {
                // Rebuilt and checked on every read, so a folder removed while running is created
                // again; the ErrorLogs folder of ErrorLogsPath sits inside this one.
                string dataDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "SOLRORA Design 2");
                if (!Directory.Exists(dataDirectory))
                {
                    Directory.CreateDirectory(dataDirectory);
                }
                return dataDirectory;
            }
        }
        public string Title { get; set; } = "SOLRORA Design";

        public static string TempPath
        {
            get
            {
                // The default is built only while the field is empty, so a path assigned through
                // the setter is returned as is and never created here.
                if (_tempPath.Length == 0)
                {
                    try
                    {
                        // The backslash joins two folders in one segment, giving SOLRORA\Temp
                        // under the common application data folder.
                        _tempPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "SOLRORA\\Temp");
                        if (!Directory.Exists(_tempPath))
                        {
                            Directory.CreateDirectory(_tempPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure is shown to the user rather than thrown, and the getter still
                        // returns whatever _tempPath holds at that point.
                        MessageBox.Show("This program needs to create a folder at '" + _tempPath + "' but when trying to do the below error occurred. Try starting over. If the problem persists you may want to contact your supplier for advice..." + System.Environment.NewLine + System.Environment.NewLine + e.Message);
                    }
                }
                return _tempPath;
            }
            // Must not be null, because the getter reads its Length; an empty string makes the
            // next read rebuild the default.
            set => _tempPath = value;
        }

        public string HomepageUrl { get; set; } = "http://www.vendor.example";
        public string SupportEmail { get; set; } = "support@vendor.example";
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string VADataPath { get; set; } = "c:\\va_data";
        private string _errorLogsPath = string.Empty;
        /// <summary>
        /// Gets the folder in which the error logs should be saved.
        /// </summary>
        public string ErrorLogsPath
        {
            get
            {
                // Cached like TempPath: built and created once, then returned unchanged until the
                // setter replaces it, and an assigned path is not created.
                if (_errorLogsPath.Length == 0)
                {
                    _errorLogsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "SOLRORA\\SOLRORA Design 2\\ErrorLogs");
                    if (!Directory.Exists(_errorLogsPath))
                    {
                        Directory.CreateDirectory(_errorLogsPath);
                    }
                }
                return _errorLogsPath;
            }
            set => _errorLogsPath = value;
        }
        public string TciPath
        {
            get
            {
                string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "Saves");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public ClassificationMethods DefaultClassificationMethod { get; set; } = ClassificationMethods.EqualInterval;
        public int DefaultNumberOfClasses { get; set; } = 8;
        public AreaTypes AreaType { get; set; }
        public PageTypes PageType { get; set; }
        public const string DotNetDownloadPageUrl = "https://dotnet.microsoft.com/download/thank-you/net48";

        public const string DotNetDownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2088631";

        /// <summary>
        /// Reading this reads TempPath, which builds the temp folder if needed, but the
        /// JD-Importing subfolder itself is not created here.
        /// </summary>
        public static string JdDataImportTempFolder => TempPath + "\\JD-Importing";
        public bool RemoveSmallZones { get; set; } = true;
        public double MinimumZoneSize { get; set; } = 10000.0;
        public bool? CheckForUpdatesAtStartup { get; set; } = true;
        public bool? RedirectToLicenseDownloadAtStartup { get; set; } = true;
        public double AreaPerSample { get; set; } = 50000.0;
        public LengthTypes LengthType { get; set; } = LengthTypes.Meters;
        public SolidVolumeTypes VolumeType { get; set; } = SolidVolumeTypes.CubicMeters;
        public LengthTypes WaterDepthType { get; set; } = LengthTypes.Inches;
        public LiquidVolumeTypes IrrigationVolumeType { get; set; } = LiquidVolumeTypes.USGallons;
        public string CustomLogoPath { get; set; } = string.Empty;
        public string CustomFooterPath { get; set; } = string.Empty;
        public string SelectedPageTemplate { get; set; } = "DefaultPage";
        public string SelectedComPort { get; set; } = "COM1";
        /// <summary>
        /// Serial defaults are 115200 baud, 8 data bits and one stop bit; SelectedParity and
        /// SelectedHandshake start at their enums' zero value, None.
        /// </summary>
        public int SelectedBaudRate { get; set; } = 115200;
        public int SelectedDataBits { get; set; } = 8;
        public StopBits SelectedStopBits { get; set; } = StopBits.One;
        public Parity SelectedParity { get; set; }
        public Handshake SelectedHandshake { get; set; }
        public string LastGrower { get; set; } = string.Empty;
        public string LastFarm { get; set; } = string.Empty;
        public string LastField { get; set; } = string.Empty;
        public static bool DisallowSave = false;

        /// <summary>
        /// Private, so the static Instance initializer is the only place an object is made.
        /// </summary>
        private GlobalProperties()
        {
        }
    }
}
