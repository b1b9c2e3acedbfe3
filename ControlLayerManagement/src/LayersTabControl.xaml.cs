using System.Windows.Controls;

namespace ControlLayerManagement
{
    /// <summary>
    /// Interaction logic for LayersTabControl.xaml: one layer list per layer kind.
    /// </summary>
    public partial class LayersTabControl : TabControl
    {
        public LayersTabControl()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// A layers tab that knows which kind of layer it lists.
    /// </summary>
    public class LayersTabItem : TabItem
    {
        public TabItemType TabItemType { get; set; }
    }
}
