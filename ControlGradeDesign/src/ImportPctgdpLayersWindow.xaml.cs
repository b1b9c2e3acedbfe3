using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;

namespace ControlGradeDesign
{
    /// <summary>
    /// Lets the user tick the layers of another project to import; the choice is left in each
    /// layer's IsSelected flag, and OK closes with a true dialog result.
    /// </summary>
    public partial class ImportPctgdpLayersWindow : Window
    {
        public ImportPctgdpLayersWindow(List<LayerVariables> layers)
        {
            InitializeComponent();
            listBoxLayers.ItemsSource = layers;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
