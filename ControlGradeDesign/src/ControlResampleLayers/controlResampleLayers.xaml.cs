/*
 * Code-behind for a user control that binds to its own properties by making itself its
 * DataContext.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ControlResampleLayers
{
    public partial class controlResampleLayers : UserControl
    {
        public controlResampleLayers()
        {
            this.InitializeComponent();

            this.DataContext = this;
        }
    }
}
