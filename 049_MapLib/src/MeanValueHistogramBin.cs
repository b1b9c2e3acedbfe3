namespace MapLib
{
    /// <summary>
    /// One bar of a histogram that shows the mean of the values added to it.
    /// </summary>
    public class MeanValueHistogramBin
    {
        private double _sum;

        public double BinValue { get; set; }
        public double BinValueActual { get; set; }
        public int Count { get; private set; }

        /// <summary>
        /// The mean of the values added; NaN while there are none.
        /// </summary>
        public double MeanValue => Count == 0 ? double.NaN : _sum / Count;

        public void AddValue(double value)
        {
            _sum += value;
            Count++;
        }
    }
}
