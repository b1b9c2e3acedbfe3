/*
 * Holds the settings and results for one accumulated flow layer: the threshold percentage, which
 * outputs to produce when the window closes, the computed flow raster with its rendered bitmap,
 * and UTM zone details. Each settable property except MapperId raises a property-changed
 * notification, and the editor reacts to some of them by retrimming or recolouring the map layer.
 * ProjVars and MinAccumulatedFlowPercentArea notify only when the value actually changes; the
 * others notify on every assignment.
 */
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ControlOverlays;

namespace ControlAccumulatedFlow
{
    public class AccumulatedFlowData : LayerVariables
	{
		#region Members

		/// <summary>
		/// Prefixed to the layer Id to build MapperId, so an Id of 7 gives
		/// "SurfaceAccumulatedFlowOverlay7".
		/// </summary>
		public const string MAPPER_ID_PREFIX = "SurfaceAccumulatedFlowOverlay";

		private ProjectVariables _projVars;

		/// <summary>
		/// Used as a percentage exponent on the flow range in TrimRaster; the default of 50 keeps
		/// cells at or above Minimum + sqrt(Range) - 1.
		/// </summary>
		private double _minAccumulatedFlowPercentArea = 50.0;

        private bool _outputSurfaceLayer = true;

        private bool _outputFlowPaths;

        private RasterStoreFast _resultRasterStore;

        /// <summary>
        /// Overwritten by AccumulatedFlowEditor.TrimRaster on every trim, so it matches the grid of
        /// the latest trim rather than the untrimmed ResultRasterStore.
        /// </summary>
        private WriteableBitmap _resultBitmap;

        private string _utmZoneNs = "S";
        private int _utmZone;
        private string _mapperId;

        #endregion

        #region Constructors

        public AccumulatedFlowData()
        {
	        OverlayEditor.InitializeProperties(this, 
		        "MinAccumulatedFlowPercentArea",
		        "OutputSurfaceLayer",
		        "OutputFlowPaths",
		        "Opacity");
        }

        #endregion

        #region Properties

		public ProjectVariables ProjVars
		{
			get => _projVars;
			set
			{
				// Skips the notification when the same value is assigned again.
				if (_projVars == value) return;
				_projVars = value;
				OnPropertyChanged("ProjVars");
			}
		}
		
		public double MinAccumulatedFlowPercentArea
        {
	        get => _minAccumulatedFlowPercentArea;
	        set
	        {
		        // The equality guard matters because each notification makes the editor retrim the
		        // cached result and redraw the raster layer.
		        if (_minAccumulatedFlowPercentArea == value) return;
		        _minAccumulatedFlowPercentArea = value;
		        OnPropertyChanged("MinAccumulatedFlowPercentArea");
	        }
        }

        public bool OutputSurfaceLayer
		{
			get => _outputSurfaceLayer;
			set
			{
				_outputSurfaceLayer = value;
				OnPropertyChanged("OutputSurfaceLayer");
			}
		}

		public bool OutputFlowPaths
		{
			get => _outputFlowPaths;
			set
			{
				_outputFlowPaths = value;
				OnPropertyChanged("OutputFlowPaths");
			}
		}

		public RasterStoreFast ResultRasterStore
        {
	        get => _resultRasterStore;
	        set
	        {
		        _resultRasterStore = value;
		        OnPropertyChanged("ResultRasterStore");
	        }
        }

        public WriteableBitmap ResultBitmap
        {
	        get => _resultBitmap;
	        set
	        {
		        _resultBitmap = value;
		        OnPropertyChanged("ResultBitmap");
	        }
        }
        
        [XmlIgnore]
        public override string MapperId
        {
	        get
	        {
		        // Built on first read and then cached, so a later change of Id leaves it unchanged
		        // unless the setter is used.
		        if (_mapperId == null) _mapperId = MAPPER_ID_PREFIX + Id;
		        return _mapperId;
	        }
	        set => _mapperId = value;
        }

        public int UtmZone
        {
	        get => _utmZone;
	        set
	        {
		        _utmZone = value;
		        OnPropertyChanged("UtmZone");
	        }
        }

        public string UtmNs
        {
	        get => _utmZoneNs;
	        set
	        {
		        _utmZoneNs = value;
		        OnPropertyChanged("UtmNs");
	        }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null, so this layer supplies no thumbnail image.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
	        return null;
        }

        /// <summary>
        /// Requires ProjVars to be set; Cast throws InvalidCastException if any elevation layer is
        /// not an ElevationLayerVariables.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
	        return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        #endregion
    }
}
