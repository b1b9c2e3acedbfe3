namespace ControlRegionSelection
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ctrlRegionSelectButtons.xaml
    /// </summary>
    public partial class ctrlRegionSelectButtons : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the ctrlRegionSelectButtons class.
        /// </summary>
        public ctrlRegionSelectButtons()
        {
            // The control is its own DataContext so the XAML bindings to SelectToolIs*,
            // MagicWandTolerance and MagicWandIsContiguous resolve against this instance's
            // dependency properties.
            InitializeComponent();
            this.Loaded += this.ctrlRegionSelectButtons_Loaded;

            this.DataContext = this;
        }

        private void ctrlRegionSelectButtons_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself after the first Loaded, so any one-time work placed here
            // runs once even if the control is reloaded.
            this.Loaded -= this.ctrlRegionSelectButtons_Loaded;
        }
    }
}
