using System.Windows;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;
using System.Windows.Media.Imaging;
using System.Linq;

using Mapper;
using MapLib;

using ControlLayerManagement.Models;
using GradeDesignProjectVariables;

namespace ControlDesignSurfaceStats
{
	public enum SurfaceStatisticsExtentType
	{
		Boundary,
		Region,
		RegionPart
	}
	/// <summary>
	/// Design surface statistics layer.
	/// Clipped (relative) to the part (or parts) of a region within a boundary that the given location falls in.
	/// </summary>
	public class DesignSurfaceStatistics : LayerVariables
	{
		public const string MAPPER_ID_PREFIX = "DesignSurfaceStats";
		public const double SLOPE_KERNEL_SIZE = 10;

		/// <summary>
		/// The cut/fill and surface difference volume calculations can clip to just the region part
		/// the given point is in, to the whole region, or just to the whole boundary.
		/// </summary>
		private SurfaceStatisticsExtentType _surfaceStatisticsExtent = SurfaceStatisticsExtentType.RegionPart;

		private double _compactionRatio = 1.0;

		private Point _location;
		public Point Location
		{
			get { return _location; }
			set
			{
				if (_location != value)
				{
					_location = value;
					OnPropertyChanged();

					// Every location change recomputes the statistics; ProjVars and
					// SurfaceStatisticsExtent do the same, so whichever is set last triggers the
					// first full result.
					calculateDesignSurfaceStatistics();
				}
			}
		}

        public SurfaceStatisticsExtentType SurfaceStatisticsExtent
        {
            get { return _surfaceStatisticsExtent; }
            set
            {
                if (_surfaceStatisticsExtent == value) return;
                _surfaceStatisticsExtent = value;
                OnPropertyChanged();

                calculateDesignSurfaceStatistics();
            }
        }

		private string _designSurfaceStatistics;
		[XmlIgnore]
		public string Statistics
		{
			get { return _designSurfaceStatistics; }
			set
			{
				if (_designSurfaceStatistics != value)
				{
					_designSurfaceStatistics = value;
					OnPropertyChanged();
				}
			}
		}

		[XmlIgnore]
		public double CompactionRatio
		{
			get => _compactionRatio;
			// Setting the ratio does not recompute, so a new ratio only shows up after the next
			// location, extent or project change.
			set => setValue(ref _compactionRatio, value);
		}

		private ProjectVariables _projVars = null;
		[XmlIgnore]
		public ProjectVariables ProjVars
		{
			get { return _projVars; }
			set
			{
				if (_projVars != value)
				{
					_projVars = value;
					OnPropertyChanged();

					calculateDesignSurfaceStatistics();
				}
			}
		}

		private string _mapperId = null;
		public override string MapperId
		{
			get
			{
				if (_mapperId == null)
				{
					_mapperId = MAPPER_ID_PREFIX;
				}
				return _mapperId;
			}
			set { _mapperId = value; }
		}

		protected override BitmapSource CreateThumbview(int width, int height) => null; 

		/// <summary>
		/// Does the design surface statistics calculations.
		/// </summary>
		private void calculateDesignSurfaceStatistics()
		{
			Point pt = this.Location;
			// Zero on either axis is treated as "no location chosen yet", so a real point lying
			// exactly on an axis is never calculated.
			if (pt.X == 0.0 || pt.Y == 0.0)
			{
				return;
			}

			if (this.ProjVars == null)
			{
				return;
			}

			// top surface containing our point of interest
			IEnumerable<ElevationLayerVariables> elayers = this.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().ToList();
			// Only the topmost surface at the point counts; if it is an existing surface, the
			// result is cleared even when a design surface lies beneath it.
			ElevationLayerVariables topSurface = ElevationLayerVariables.FindTopSurface(pt, elayers, true);
			if (topSurface == null || topSurface.SurfaceType != SurfaceType.DesignSurface)
			{
				// no design surface
				this.Statistics = null;
				return;
			}

			//
			// restrict to boundary or region
			//
			LayerVariables extentLayer = null;
			RegionPolygon regionPart = null;
			if (this.SurfaceStatisticsExtent == SurfaceStatisticsExtentType.Boundary)
			{
				// restrict to boundary
				IEnumerable<BoundaryLayerVariables> blvars = this.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().ToList();
				extentLayer = BoundaryLayerVariables.FindEnclosingBoundary(pt, blvars, true);
			}
			else
			{
				// restrict to region
				IEnumerable<RegionLayerVariables> rlvars = this.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList();
				// The region lookup always yields the part, and Region mode drops it afterwards so
				// the clip covers the whole region.
				extentLayer = RegionLayerVariables.FindEnclosingRegion(pt, rlvars, true, out regionPart);

				if (this.SurfaceStatisticsExtent == SurfaceStatisticsExtentType.Region)
				{
					regionPart = null;
				}
			}

			// Any failed lookup sets Statistics to null rather than leaving the figures from the
			// previous location, which the editor reads as a failed click.
			if (extentLayer == null)
			{
				// can't calculate statistics, no enclosing boundary and/or region
				this.Statistics = null;
				return;
			}

			//
			// elevation layers clipped to boundary/region
			//
			var topSurfaceClipped = topSurface.ClipToBoundary(extentLayer, regionPart, false);

			List<ElevationLayerVariables> botSurfaces = new List<ElevationLayerVariables>();
			// Only active existing surfaces form the bottom; inactive ones are skipped.
			foreach (ElevationLayerVariables elayer in this.ProjVars.ElevationLayers)
			{
				if (elayer.IsActive && elayer.SurfaceType == SurfaceType.OriginalSurface)
				{
					botSurfaces.Add(elayer);
				}
			}

			//
			// difference (result layer) and expose cutfill (values)
			//
			ElevationLayerVariables diffLayerResult = ElevationLayerVariables.CreateDifferenceLayer(new List<ElevationLayerVariables>() { topSurfaceClipped }, botSurfaces, out SerializableGridLayer cutFillLayerResult);
			if (diffLayerResult == null)
			{
				// can't calculate cut/fill
				this.Statistics = null;
				return;
			}

            string cutFillStatistics = ElevationLayerVariables.CalculateCutFillStats(diffLayerResult.GridLayer, this.CompactionRatio, null);
            string diffStatistics = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(cutFillLayerResult, topSurfaceClipped.GridLayer);

			// combine with newline separator
			StringBuilder sb = new StringBuilder();
			// AppendLine after each part leaves a trailing newline in the final text.
			sb.AppendLine(cutFillStatistics);
			sb.AppendLine(diffStatistics);

			this.Statistics = sb.ToString();
		}
	}
}
