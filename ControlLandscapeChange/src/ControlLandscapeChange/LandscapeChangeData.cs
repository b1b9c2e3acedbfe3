/*
 * Holds the settings and results of one landscape-change overlay: the averaging radius, whether to
 * average every cell or a sampled subset, the sign convention, the computed raster and its bitmap,
 * and a progress text. The editor reads the settings when a run starts, writes the result and
 * Activity back here, and the window turns the result into a new elevation layer.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlLandscapeChange
{
	public class LandscapeChangeData : LayerVariables
	{
		public const string MAPPER_ID_PREFIX = "LandscapeChangeOverlay";
		private ProjectVariables _projVars;
		private bool _performExhaustiveAverage;
		private bool _calculateAbovePlaneAsPositive;
		private RasterStore _resultRasterStore;
		private WriteableBitmap _resultBitmap;
		private string _mapperId;
		private int _utmZone;
		/// <summary>
		/// The radius is in the units of the source raster's cell width; the editor divides by that
		/// width to get a radius in cells, e.g. 250 / 10 = 25.
		/// </summary>
		private double _lscRadius = 250;
		private string _activity = string.Empty;
		private bool _outputSurfaceLayer = true;
		private string _utmZoneNs = "S";

		public LandscapeChangeData()
		{
			OverlayEditor.InitializeProperties(this, nameof(OutputSurfaceLayer), nameof(Opacity), nameof(LscRadius), nameof(PerformExhaustiveAverage), nameof(CalculateAbovePlaneAsPositive));
		}

		public ProjectVariables ProjVars { get => _projVars; set => setValue(ref _projVars, value); }
		public double LscRadius { get => _lscRadius; set => setValue(ref _lscRadius, value); }
		public bool PerformExhaustiveAverage { get => _performExhaustiveAverage; set => setValue(ref _performExhaustiveAverage, value); }
		public bool CalculateAbovePlaneAsPositive { get => _calculateAbovePlaneAsPositive; set => setValue(ref _calculateAbovePlaneAsPositive, value); }

		public string Activity { get => _activity; set => setValue(ref _activity, value); }

		/// <summary>
		/// These setters assign and raise the change notification directly, on every assignment.
		/// </summary>
		public bool OutputSurfaceLayer { get => _outputSurfaceLayer; set { _outputSurfaceLayer = value; OnPropertyChanged(nameof(OutputSurfaceLayer)); } }

		public RasterStore ResultRasterStore { get => _resultRasterStore; set { _resultRasterStore = value; OnPropertyChanged(nameof(ResultRasterStore)); } }
		public WriteableBitmap ResultBitmap { get => _resultBitmap; set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); } }

		public int UtmZone { get => _utmZone; set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); } }
		public string UtmNs { get => _utmZoneNs; set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); } }

		[XmlIgnore]
		public override string MapperId
		{
			get
			{
				// Lazy initialization
				if (_mapperId == null)
				{
					// The value is cached after the first read, so a later change to Id leaves it
					// unchanged; XmlIgnore keeps it out of serialized data, so it is rebuilt from
					// Id after loading.
					_mapperId = MAPPER_ID_PREFIX + Id.ToString();
				}
				return _mapperId;
			}
			set => _mapperId = value;
		}

		protected override BitmapSource CreateThumbview(int width, int height) { return null; }

		/// <summary>
		/// Requires ProjVars to be set; only layers flagged as active real surfaces feed the
		/// calculation, and an empty list leaves the editor with nothing to compute.
		/// </summary>
		public List<ElevationLayerVariables> GetActiveRealSurfaces() => ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
	}
}
