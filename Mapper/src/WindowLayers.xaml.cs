/*
 * Shows raster layers in listBoxLayers and lets the user move the selected layer one step toward
 * the end or start of ListOfRasterLayers. DataContext is the window itself, so XAML bindings
 * resolve against its properties. Each move removes the item and reinserts it, and the
 * ObservableCollection reports both changes to any bound view.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Microsoft.Win32;
using MapLib;
using System.Windows;
using System.Windows.Input;
using Mapper.Layers;

namespace Mapper
{
    /// <summary>
    /// Interaction logic for WindowLayers.xaml
    /// </summary>
    public partial class WindowLayers : System.Windows.Window
    {
        private ObservableCollection<LayerRaster> _listOfRasterLayers = new ObservableCollection<LayerRaster>();

        public WindowLayers()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The setter only stores the new collection and raises no change notification itself.
        /// </summary>
        public ObservableCollection<LayerRaster> ListOfRasterLayers
        {
            get { return _listOfRasterLayers; }
            set
            {
                if (_listOfRasterLayers != value)
                {
                    _listOfRasterLayers = value;
                }
            }
        }

        public static RoutedUICommand MoveForwardCommand = new RoutedUICommand("MoveForwardCommand", "MoveForwardCommand", typeof(WindowLayers));

        /// <summary>
        /// SelectedIndex from the list box is used to index the collection, so both are assumed to
        /// share one order. With [A,B,C] and B selected, RemoveAt(1) gives [A,C] and Insert(2)
        /// gives [A,C,B].
        /// </summary>
        private void moveForwardCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            int origSelectedIndex = listBoxLayers.SelectedIndex;
            var tempLayer = ListOfRasterLayers[origSelectedIndex];
            ListOfRasterLayers.RemoveAt(origSelectedIndex);
            ListOfRasterLayers.Insert(origSelectedIndex+1, tempLayer);
        }

        private void moveForwardCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Disabled with no selection (-1) or on the last item, where Insert at index+1 would
            // be past the end of the shortened list.
            e.CanExecute = listBoxLayers.SelectedIndex > -1 && listBoxLayers.SelectedIndex < listBoxLayers.Items.Count-1;
        }

        public static RoutedUICommand MoveBackwardCommand = new RoutedUICommand("MoveBackwardCommand", "MoveBackwardCommand", typeof(WindowLayers));

        private void moveBackwardCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            int origSelectedIndex = listBoxLayers.SelectedIndex;
            var tempLayer = ListOfRasterLayers[origSelectedIndex];
            ListOfRasterLayers.RemoveAt(origSelectedIndex);
            // With [A,B,C] and C selected, RemoveAt(2) gives [A,B] and Insert(1) gives [A,C,B].
            ListOfRasterLayers.Insert(origSelectedIndex - 1, tempLayer);
        }

        private void moveBackwardCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Index 0 is excluded because Insert at -1 would throw.
            e.CanExecute = listBoxLayers.SelectedIndex > 0;
        }
    }
}
