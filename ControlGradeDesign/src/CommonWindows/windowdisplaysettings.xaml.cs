/*
 * Builds a plain-text report of the application settings and operating system details and shows it
 * in a WPF window. The constructor loads the XAML, formats the report through displaySettings into
 * the SettingsText dependency property, stores the screenshot, sets TitleText and hooks Loaded so
 * that the window becomes its own DataContext. The copy handler places the current SettingsText on
 * the clipboard, and the cancel handler closes the window.
 */
using CommonLib.HelperCode;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for windowDisplaySettings.xaml
    /// </summary>
    public partial class WindowDisplaySettings : Window
    {

        /// <summary>
        /// Both dependency properties default to an empty string, so a binding reads empty text
        /// rather than null until the constructor assigns a value.
        /// </summary>
        public static readonly DependencyProperty SettingsTextProperty = DependencyProperty.Register("SettingsText", typeof(string), typeof(WindowDisplaySettings), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(WindowDisplaySettings), new UIPropertyMetadata(string.Empty));


        public WindowDisplaySettings(GlobalProperties settings, BitmapSource screenshot)
        {
            InitializeComponent();
            SettingsText = displaySettings(settings);
            Screenshot = screenshot;
            TitleText = "Settings";
            // DataContext is set in the Loaded handler, so bindings that depend on it resolve
            // against this window only once it has loaded.
            Loaded += windowMessage_Loaded;
        }

        private void windowMessage_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this; //Mainly for the binding to title.
        }

        /// <summary>
        /// Writes the settings block first, with one "Name: value" line per setting, then a blank
        /// line and the OS block. A null settings object throws at the first member access. A null
        /// string setting is concatenated as empty text.
        /// </summary>
        private string displaySettings(GlobalProperties settings)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Settings");
            message.AppendLine("========");
            message.AppendLine("Username: " + settings.Username);
            message.AppendLine("VADataPath: " + settings.VADataPath);
            message.AppendLine("CustomLogoPath: " + settings.CustomLogoPath);
            message.AppendLine("CustomFooterPath: " + settings.CustomFooterPath);
            message.AppendLine("ErrorLogsPath: " + settings.ErrorLogsPath);
            message.AppendLine("AreaPerSample: " + settings.AreaPerSample.ToString());
            message.AppendLine("AreaType: " + settings.AreaType.ToString());
            message.AppendLine("VolumeType: " + settings.VolumeType.ToString());
            message.AppendLine("LengthType: " + settings.LengthType.ToString());
            message.AppendLine("WaterDepthType: " + settings.WaterDepthType.ToString());
            message.AppendLine("IrrigationVolumeType: " + settings.IrrigationVolumeType.ToString());
            message.AppendLine("DefaultClassificationMethod: " + settings.DefaultClassificationMethod.ToString());
            message.AppendLine("DefaultNumberOfClasses: " + settings.DefaultNumberOfClasses.ToString());
            message.AppendLine("MinimumZoneSize: " + settings.MinimumZoneSize.ToString());
            message.AppendLine("RemoveSmallZones: " + settings.RemoveSmallZones.ToString());
            message.AppendLine("SelectedPageTemplate: " + settings.SelectedPageTemplate);
            message.AppendLine("PageType: " + settings.PageType.ToString());

            // Get OS and version information.
            var os = Environment.OSVersion;
            message.AppendLine("");
            message.AppendLine("OS");
            message.AppendLine("========");
            // The OS name line has no "Name:" prefix, unlike the lines below it.
            message.AppendLine(CommonLib.HelperCode.SystemHelpers.OsProfile.OSName());
            message.AppendLine("Platform: " + os.Platform.ToString());
            message.AppendLine("ServicePack: " + os.ServicePack);
            message.AppendLine("OS Version: " + os.Version.ToString());
            // Environment.Version gives the common language runtime version, not the operating
            // system version.
            message.AppendLine("CLR Version: " + Environment.Version.ToString());

            return message.ToString();
        }

        /// <summary>
        /// A plain auto-property rather than a dependency property, so a change after construction
        /// sends no change notification to bindings.
        /// </summary>
        public BitmapSource Screenshot
        {
            get;
            set;
        }

        public string SettingsText
        {
            get
            {
                return (string)GetValue(SettingsTextProperty);
            }
            set
            {
                SetValue(SettingsTextProperty, value);
            }
        }

        public string TitleText
        {
            get
            {
                return (string)GetValue(TitleTextProperty);
            }
            set
            {
                SetValue(TitleTextProperty, value);
            }
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole report built by displaySettings, unless SettingsText was reassigned
            // before the click.
            Clipboard.SetDataObject(SettingsText);
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
