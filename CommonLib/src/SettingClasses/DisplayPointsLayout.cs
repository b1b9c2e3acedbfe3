/*
 * Display settings for a square grid of points: its area, centre, alignment angle, number format
 * and font size. Most setters go through the base class's setValue; GridsCenterUtm is a plain
 * auto-property and does not.
 */
using CommonLib;
using CommonLib.HelperCode;
using System.Windows;

namespace CommonLib.SettingClasses
{
	[System.Serializable]
    public class DisplayPointsLayout : NotifyPropertyChanged
    {
        private double _gridArea = 10000;                       // Grid area size
        public double GridArea
        {
            get { return _gridArea; }
            set { setValue(ref _gridArea, value); }
        }

        /// <summary>
        /// GridWidth has no field of its own and is the side of a square of GridArea. The default
        /// 10000 gives 100. Setting 50 stores an area of 2500 through the GridArea setter.
        /// </summary>
        public double GridWidth
        {
            get { return System.Math.Sqrt(this.GridArea); }
            set { GridArea = System.Math.Pow(value, 2); }
        }

        private Point _gridsCenter; // Center of the grid (opposed to the field) in the display
        public Point GridsCenter
        {
            get { return _gridsCenter; }
            set { setValue(ref _gridsCenter, value); }
        }

        public Point GridsCenterUtm { get; set; } //GridsCenter in UTM

        private double _alignmentAngle = 0; // Alignment angle of the grid
        public double AlignmentAngle
        {
            get { return _alignmentAngle; }
            set { setValue(ref _alignmentAngle, value); }
        }

        private int _decimalPlaces = 2;
        public int DecimalPlaces
        {
            get { return _decimalPlaces; }
            set { setValue(ref _decimalPlaces, value); }
        }

        private double _fontSize = 12;
        public double FontSize
        {
            get { return _fontSize; }
            set { setValue(ref _fontSize, value); }
        }
    }
}
