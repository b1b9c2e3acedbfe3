using System.Windows.Media;

namespace MapLib
{
    /// <summary>
    /// One bar of a raster histogram: the value it stands for (rounded for display, and as
    /// computed), its colour and the area of the cells that fall in it.
    /// </summary>
    public class HistogramBin
    {
        public HistogramBin()
        {
        }

        public HistogramBin(double binValue, Brush binColor, double binArea)
        {
            BinValue = binValue;
            BinValueActual = binValue;
            BinColor = binColor;
            BinArea = binArea;
        }

        public double BinValue { get; set; }
        public double BinValueActual { get; set; }
        public Brush BinColor { get; set; }
        public double BinArea { get; set; }
        public double BinAreaPercent { get; set; }
        public string BinTitle { get; set; }
    }
}
