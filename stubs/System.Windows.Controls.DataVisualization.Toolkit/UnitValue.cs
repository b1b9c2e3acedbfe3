// Stand-in for System.Windows.Controls.DataVisualization.Toolkit (WPF Toolkit charting), written for this project.
namespace System.Windows.Controls.DataVisualization
{
    /// <summary>Units of a <see cref="UnitValue"/>.</summary>
    public enum Unit
    {
        Pixels,
    }

    /// <summary>A length with its unit, as axes take positions.</summary>
    public struct UnitValue
    {
        public UnitValue(double value, Unit unit)
        {
            this.Value = value;
        }

        public double Value { get; }
    }
}
