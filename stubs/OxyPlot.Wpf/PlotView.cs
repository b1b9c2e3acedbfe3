// Stand-in for OxyPlot.Wpf (the WPF views of OxyPlot), written for this project.
namespace OxyPlot.Wpf
{
    using System.Windows;

    /// <summary>
    /// Shows the PlotModel given in <see cref="Model"/>.
    /// </summary>
    public class PlotView : PlotBase
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView),
            new PropertyMetadata(null, (d, e) => ((PlotView)d).AttachModel((PlotModel)e.NewValue)));

        public PlotModel Model
        {
            get { return (PlotModel)this.GetValue(ModelProperty); }
            set { this.SetValue(ModelProperty, value); }
        }

        public override PlotModel ActualModel => this.Model;
    }
}
