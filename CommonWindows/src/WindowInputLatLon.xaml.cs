/*
 * Modal dialog that collects a position as latitude and longitude in degrees, minutes and seconds,
 * plus an altitude. Show pre-fills every box with 0, blocks in ShowDialog, and copies the values
 * into an InputBoxLatLonResult only when OK succeeded. The OK handler runs three check methods.
 * Each one parses its text boxes and either shows a message and returns false, or stores its value
 * in a static property. Those static properties carry the values from the checks back to Show.
 */
using System.Windows;
using CommonLib.HelperCode;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowInputLatLon.xaml
    /// </summary>
    public partial class WindowInputLatLon : Window
    {
        WindowInputLatLon()
        {
            InitializeComponent();
            Loaded += windowInputBox_Loaded;
        }

        #region Event Handlers

        private void windowInputBox_Loaded(object sender, RoutedEventArgs e)
        {
            textBoxLatitudeDegrees.Focus();
            DataContext = this;
        }
        #endregion

        /// <summary>
        /// Static, so shared by all instances; they keep values from the last successful check even
        /// after a cancelled dialog, and Show copies them only when the result is true.
        /// </summary>
        public static double Latitude { get; set; }
        public static double Longitude { get; set; }
        public static double Altitude { get; set; }

        #region Display Modes

        public static InputBoxLatLonResult Show(string prompt, string title)
        {
            var window = new WindowInputLatLon
                             {
                                 LabelPrompt = {Text = prompt},
                                 Title = title,
                                 textBoxLatitudeDegrees = {Text = "0"},
                                 textBoxLatitudeMinutes = {Text = "0"},
                                 textBoxLatitudeSeconds = {Text = "0"},
                                 textBoxLongitudeDegrees = {Text = "0"},
                                 textBoxLongitudeMinutes = {Text = "0"},
                                 textBoxLongitudeSeconds = {Text = "0"},
                                 textBoxAltitude = {Text = "0"}
                             };
            bool? result = window.ShowDialog();
            var res = new InputBoxLatLonResult();
            if (result == true)
            {
                res.Latitude = Latitude;
                res.Longitude = Longitude;
                res.Altitude = Altitude;
                res.OK = true;
            }
            return res;
        }
        #endregion

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // && stops at the first failing check, so only one error message appears and later
            // values are not stored.
            if (checkLatitude() && checkLongitude() && checkAltitude())
            {
                DialogResult = true;
                Hide();
                Close();
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            Close();
        }

        private bool checkLatitude()
        {
            double latitudeDegrees;
            if(!double.TryParse(textBoxLatitudeDegrees.Text, out latitudeDegrees))
            {
                MessageBoxHelper.Show("You must enter a latitude degrees value between -90 and +90", "Problem");
                return false;
            }
            double latitudeMinutes;
            if (!double.TryParse(textBoxLatitudeMinutes.Text, out latitudeMinutes))
            {
                MessageBoxHelper.Show("You must enter a latitude minutes value between 0 and 60", "Problem");
                return false;
            }
            double latitudeSeconds;
            if (!double.TryParse(textBoxLatitudeSeconds.Text, out latitudeSeconds))
            {
                MessageBoxHelper.Show("You must enter a latitude seconds value between 0 and 60", "Problem");
                return false;
            }
            // Minutes and seconds take the sign of the degrees, so they move the value away from
            // zero: -33° 30' 0" gives -33 - 0.5 = -33.5, not -32.5. Degrees of 0 or -0 take sign
            // +1, so 0° 30' gives +0.5.
            int latitudeSign = latitudeDegrees < 0 ? -1 : 1;
            double latitude = latitudeDegrees + (latitudeSign * latitudeMinutes / 60.0) + (latitudeSign * latitudeSeconds / 3600.0);
            // Only the combined value is range-checked, so minutes or seconds outside 0–60, such
            // as 0° 90', are accepted as long as the total (here 1.5) stays within ±90.
            if (latitude < -90 || latitude > 90)
            {
                MessageBoxHelper.Show("You must enter a latitude between -90 and +90", "Problem");
                return false;
            }
            Latitude = latitude;
            return true;
        }

        private bool checkLongitude()
        {
            double longitudeDegrees;
            if (!double.TryParse(textBoxLongitudeDegrees.Text, out longitudeDegrees))
            {
                MessageBoxHelper.Show("You must enter a longitude degrees value between -180 and +180", "Problem");
                return false;
            }
            double longitudeMinutes;
            if (!double.TryParse(textBoxLongitudeMinutes.Text, out longitudeMinutes))
            {
                MessageBoxHelper.Show("You must enter a longitude minutes value between 0 and 60", "Problem");
                return false;
            }
            double longitudeSeconds;
            if (!double.TryParse(textBoxLongitudeSeconds.Text, out longitudeSeconds))
            {
                MessageBoxHelper.Show("You must enter a longitude seconds value between 0 and 60", "Problem");
                return false;
            }
            int longitudeSign = longitudeDegrees < 0 ? -1 : 1;
            // Same sign rule as latitude: -122° 15' 36" gives -122 - 0.25 - 0.01 = -122.26.
            double longitude = longitudeDegrees + (longitudeSign * longitudeMinutes / 60.0) + (longitudeSign * longitudeSeconds / 3600.0);            
            // Both limits are inclusive, so exactly -180 or +180 passes, as ±90 does for latitude.
            if (longitude < -180 || longitude > 180)
            {
                MessageBoxHelper.Show("You must enter a longitude between -180 and +180", "Problem");
                return false;
            }
            Longitude = longitude;
            return true;
        }

        private bool checkAltitude()
        {
            double altitude;
            // Any parseable number is accepted, negative values included; no range is checked.
            if (!double.TryParse(textBoxAltitude.Text, out altitude))
            {
                MessageBoxHelper.Show("You must enter a valid altitude in meters", "Problem");
                return false;
            }
            Altitude = altitude;
            return true;
        }
    }

    /// <summary>
    /// Latitude, Longitude and Altitude keep their default of 0 when OK is false.
    /// </summary>
    public class InputBoxLatLonResult
    {
        public bool OK;
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }
}
