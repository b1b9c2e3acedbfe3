/*
 * Groups the data of a joint layer: its id, layer keys, values, legend bins, color tables and
 * pixel area. Statistics over Values are built on the first read of Stats and then cached.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MapLib
{
    public class JointLayerInfo
    {
        public JointLayerInfo() { }

        DataStatistics _stats = null;

        public string JointLayerId { get; set; }
        public List<string> LayerKeys { get; set; }
        public List<double> Values { get; set; }
        public DataStatistics Stats
        {
            get
            {
                // The cache is never reset, so replacing Values afterwards leaves the earlier
                // statistics in place.
                if (_stats == null)
                {
                    _stats = new DataStatistics(Values);
                }
                return _stats;
            }
        }

        public ObservableCollection<HistogramBin> DataLegendBins { get; set; }
        public ContinuousColorTables ContinuousColorTable { get; set; }
        public List<DiscreteColorTableEntry> ColorTableList { get; set; }
        public double PixelArea { get; set; }
    }
}
