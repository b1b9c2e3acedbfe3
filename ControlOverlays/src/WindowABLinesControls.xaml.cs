/*
 * Code-behind of a WPF window holding the ABLinesOverlay it edits in the Layer dependency
 * property; the constructor loads the XAML and the close handler closes the window.
 */
using ControlOverlays.Models;
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowABLinesControls.xaml.
    /// </summary>
    public partial class WindowABLinesControls : Window
    {
        #region Properties
        /// <summary>
        /// Registered as a dependency property so XAML bindings can target Layer; the property
        /// below only wraps GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty LayerProperty = DependencyProperty.Register("Layer", typeof(ABLinesOverlay), typeof(WindowABLinesControls));
        public ABLinesOverlay Layer
        {
            get { return (ABLinesOverlay)GetValue(LayerProperty); }
            set { SetValue(LayerProperty, value); }
        }
        #endregion


        #region Constructor/Destructor
        public WindowABLinesControls()
        {
            InitializeComponent();
        }
        #endregion


        #region Private functions
        private void onClickClose(object sender, RoutedEventArgs args)
        {
            this.Close();
        }
        #endregion
    }
}
