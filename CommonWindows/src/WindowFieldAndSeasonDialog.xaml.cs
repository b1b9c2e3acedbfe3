/*
 * Modal dialog that edits a field name, season and layer name through dependency properties, with
 * the window as its own DataContext. The caller constructs it with starting values, shows it, then
 * reads IsCancelled and the three properties. IsCancelled starts true and only the OK command
 * clears it. OK can run only while both the field name and the layer name contain non-whitespace
 * text.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowFieldAndSeasonDialog.xaml
    /// </summary>
    public partial class WindowFieldAndSeasonDialog
    {
        #region Custom Commands

        public static RoutedUICommand OKCommand = new RoutedUICommand("OKCommand", "OKCommand", typeof(WindowFieldAndSeasonDialog));
        public static RoutedUICommand CancelCommand = new RoutedUICommand("CancelCommand", "CancelCommand", typeof(WindowFieldAndSeasonDialog));
        
        #endregion
        
        #region Dependency Properties

        public new static readonly DependencyProperty FieldnameProperty = DependencyProperty.Register("Fieldname", typeof(string), typeof(WindowFieldAndSeasonDialog),
                                                                                                      new UIPropertyMetadata("Multi Field"));
        /// <summary>
        /// The default year is read once, when the static field is initialized, not each time a
        /// dialog is created; the constructor then overwrites it with its argument.
        /// </summary>
        public new static readonly DependencyProperty SeasonProperty = DependencyProperty.Register("Season", typeof(string), typeof(WindowFieldAndSeasonDialog),
                                                                                                   new UIPropertyMetadata(DateTime.Now.Year.ToString()));
        public static readonly DependencyProperty LayerNameProperty = DependencyProperty.Register("LayerName", typeof(string), typeof(WindowFieldAndSeasonDialog),
                                                                                                  new UIPropertyMetadata("Multi Field"));
        
        #endregion

        public WindowFieldAndSeasonDialog(string fieldname, string season, string layerName)
        {
            InitializeComponent();
            Fieldname = fieldname;
            Season = season;
            LayerName = layerName;
            // Stays true unless OKCommandHandler runs, so closing by Cancel or by the window frame
            // reads as cancelled.
            IsCancelled = true;
            DataContext = this;
        }

        public string Fieldname
        {
            get { return (string)GetValue(FieldnameProperty); }
            set { SetValue(FieldnameProperty, value); }
        }

        public string Season
        {
            get { return (string)GetValue(SeasonProperty); }
            set { SetValue(SeasonProperty, value); }
        }

        public string LayerName
        {
            get { return (string)GetValue(LayerNameProperty); }
            set { SetValue(LayerNameProperty, value); }
        }

        /// <summary>
        /// Read by the caller after the dialog closes to tell OK apart from any other way of
        /// closing.
        /// </summary>
        public bool IsCancelled { get; set; }

        #region Button Commands

        private void OKCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            int value;
            // A season that is not a whole number is replaced before closing: "2021" is kept,
            // while "" or "2020/21" becomes "All seasons".
            if (!int.TryParse(Season, out value))
                Season = "All seasons";
            IsCancelled = false;
            Close();
        }

        private void OKCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Trim makes whitespace-only entries count as empty, so a field name of "  " keeps OK
            // disabled.
            e.CanExecute = Fieldname.Trim().Length > 0 && LayerName.Trim().Length > 0;
        }

        private void CancelCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void CancelCommandHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        } 

        #endregion
    }
}
