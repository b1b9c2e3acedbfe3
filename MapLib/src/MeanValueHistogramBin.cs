namespace MapLib
{
    /// <summary>
    /// One bar of a histogram that counts the values added to it.
    /// </summary>
    public class MeanValueHistogramBin
    {
        public double BinValue { get; set; }
        public double BinValueActual { get; set; }
        public int Count { get; private set; }

        public void AddValue(double value)
        {
            Count++;
        }
    }
}
