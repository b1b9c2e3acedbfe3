/*
 * A modal picker for a UTM zone number and hemisphere letter, exposed through dependency
 * properties so the XAML can bind to them once DataContext points at the window. The constructor
 * builds the zone list and marks the dialog cancelled. Only the OK handler clears that flag before
 * closing, while Cancel and other closes leave it set. Callers read UtmZone, UtmNS and IsCancelled
 * after the window closes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowUtmZoneDialog.xaml
    /// </summary>
    public partial class WindowUtmZoneDialog : Window
    {
        /// <summary>
        /// The hemisphere defaults to "S" until the user or a caller sets it.
        /// </summary>
        public static readonly DependencyProperty UtmNSProperty =
            DependencyProperty.Register("UtmNS", typeof(string), typeof(WindowUtmZoneDialog),
            new UIPropertyMetadata("S"));
        public static readonly DependencyProperty UtmZoneProperty =
            DependencyProperty.Register("UtmZone", typeof(int), typeof(WindowUtmZoneDialog),
            new UIPropertyMetadata(1));
        /// <summary>
        /// Defaults to null, and the constructor replaces it with the zone list.
        /// </summary>
        public static readonly DependencyProperty UtmZonesProperty =
            DependencyProperty.Register("UtmZones", typeof(List<int>), typeof(WindowUtmZoneDialog),
            new UIPropertyMetadata(null));
        /// <summary>
        /// The default list is one instance held in the property metadata, so each dialog that
        /// never sets UtmNSOptions reads the same list object.
        /// </summary>
        public static readonly DependencyProperty UtmNSOptionsProperty =
            DependencyProperty.Register("UtmNSOptions", typeof(List<string>), typeof(WindowUtmZoneDialog),
            new UIPropertyMetadata(new List<string>() { "N", "S" }));
        /// <summary>
        /// Grid zone and hemisphere picker. IsCancelled stays true unless OK is pressed.
        /// </summary>
        public WindowUtmZoneDialog()
        {
            InitializeComponent();

            // Starts as cancelled so that only the OK button clears it.
            IsCancelled = true;

            // Zones 1 to 60, matching the default UtmZone of 1.
            UtmZones = Enumerable.Range(1, 60).ToList();

            DataContext = this;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            // The flag is cleared first, so it is already false when the window closes.
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // IsCancelled keeps the true value set in the constructor.
            Close();
        }

        private void UtmMap_Click(object sender, RoutedEventArgs e)
        {
            // Opens the link in the system's default handler rather than inside the dialog.
            Process.Start(((Hyperlink)sender).NavigateUri.ToString());
        }

        /// <summary>
        /// This is a plain property, not a dependency property, so a change to it raises no binding
        /// notification.
        /// </summary>
        public bool IsCancelled { get; set; }
        public string UtmNS
        {
            get { return (string)GetValue(UtmNSProperty); }
            set { SetValue(UtmNSProperty, value); }
        }

        public int UtmZone
        {
            get { return (int)GetValue(UtmZoneProperty); }
            set { SetValue(UtmZoneProperty, value); }
        }

        public List<int> UtmZones
        {
            get { return (List<int>)GetValue(UtmZonesProperty); }
            set { SetValue(UtmZonesProperty, value); }
        }

        public List<string> UtmNSOptions
        {
            get { return (List<string>)GetValue(UtmNSOptionsProperty); }
            set { SetValue(UtmNSOptionsProperty, value); }
        }
    }
}
