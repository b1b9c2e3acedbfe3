/*
 * Event data for a surface import, with Resolution defaulting to 2.0.
 */
using System;

namespace ControlGradeDesign.Windows
{
	public class ImportSurfaceEventArgs : EventArgs
	{
		public ImportSurfaceEventArgs() : base()
		{
			this.Resolution = 2.0;
		}

		public double Resolution { get; set; }

	}
}
