using CommonLib.HelperCode;
using System.Windows;

namespace CommonLib.SettingClasses
{
	/// <summary>
	///  Class for the grid sample.
	/// </summary>
	[System.Serializable]
    public class GridSampleLayout : NotifyPropertyChanged
    {
		/// <summary>
		/// The default of 10,000 gives a grid width of 100, since the width is the square root of
		/// the area.
		/// </summary>
		private double _gridArea = 10000;                       // Grid area size
        public double GridArea
        {
            get { return _gridArea; }
            set { setValue(ref _gridArea, value); }
        }

		/// <summary>
		/// The width is not stored separately. Setting it squares the value into GridArea, so a
		/// width of 50 gives an area of 2,500.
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

        /// <summary>
        /// This is a plain property, so changing it raises no change notification, unlike
        /// GridsCenter.
        /// </summary>
        public Point GridsCenterUtm { get; set; } //GridsCenter in UTM

		/// <summary>
		/// The default alignment is 45, while DisplayPointsLayout defaults to 0.
		/// </summary>
		private double _alignmentAngle = 45; // Alignment angle of the grid
        public double AlignmentAngle
        {
            get { return _alignmentAngle; }
            set { setValue(ref _alignmentAngle, value); }
        }
    }
}
