using System;
using System.Xml.Serialization;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using System.Collections.Generic;
using System.Linq;
using ControlOverlays;
using System.Windows;
using System.Windows.Documents;
using MapLib;
using System.Windows.Media.Imaging;
using SurfaceLib;

namespace ControlDirectionalSlope
{
    /// <summary>
    /// Data defining a directional slope overlay.
    /// </summary>
    [Serializable]
    public class DirectionalSlopeData : LayerVariables
    {
        #region Private Fields

        /// <summary>
        /// Prefix for mapper id.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "DirectionalSlopeOverlay";

        /// <summary>
        /// Project variables, holding information about the project environment.
        /// </summary>
        private ProjectVariables _projVars;

        /// <summary>
        /// Whether to output a surface layer visible in the project tree (if not, just a temporary preview layer with no tree entry).
        /// </summary>
        private bool _outputSurfaceLayer = true;

        /// <summary>
        /// Number of passes to smooth the source surface.
        /// </summary>
        private int _preprocessingSmoothingSteps;

        /// <summary>
        /// Directional azimuth of the slope.
        /// </summary>
        private double _direction;

        /// <summary>
        /// Whether to calculate negative slopes on the back side of ridges.
        /// </summary>
        private bool _backSlopesNegative;

        /// <summary>
        /// Resulting elevation information.
        /// </summary>
        private RasterStore _resultRasterStore;

        /// <summary>
        /// Resulting slope grid bitmap.
        /// </summary>
        private WriteableBitmap _resultBitmap;

        /// <summary>
        /// Project UTM zone number.
        /// </summary>
        private int _utmZone;

        /// <summary>
        /// UTM N-S indicator.
        /// </summary>
        private string _utmZoneNs = "S";

        /// <summary>
        /// Mapper id string.
        /// </summary>
        private string _mapperId;

        #endregion


        #region Constructors

        /// <summary>
        /// Registers the names of the bindable properties with the overlay editor so the control
        /// window can bind to them through the data context. A property missing from this list may
        /// not behave as the others do under binding.
        /// </summary>
        public DirectionalSlopeData()
        {
            // This is convenient for data context-bound application control.
            OverlayEditor.InitializeProperties(this,
                new string[]{
                    "OutputSurfaceLayer", 
                    "PreprocessingSmoothingSteps",
                    "Opacity", 
                    "SlopeDirection",
                    "BackSlopesNegative"});
        }

        #endregion


        #region Public properties

        /// <summary>
        /// Project environment variables.
        /// </summary>
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // Raises a change notification only on a real change, so setting the same project
                // again does not set off work in listeners.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                }
            }
        }

        /// <summary>
        /// Whether to output a surface layer visible in the project tree (if not, just a temporary preview layer with no tree entry).
        /// </summary>
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set 
            { 
                // Notifies on every set, even when the value is unchanged, unlike the guarded
                // setters around it.
                _outputSurfaceLayer = value;
                OnPropertyChanged("OutputSurfaceLayer");
            }
        }

        /// <summary>
        /// Number of passes to smooth the source surface.
        /// </summary>
        public int PreprocessingSmoothingSteps
        {
            get { return _preprocessingSmoothingSteps; }
            set
            {
                // The guard matters because the editor drops its cached smoothed grid on this
                // notification. A repeated set of the same count would otherwise force smoothing
                // to run again for nothing.
                if (_preprocessingSmoothingSteps != value)
                {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged("PreprocessingSmoothingSteps");
                }
            }
        }

        /// <summary>
        /// Directional azimuth of the slope.
        /// </summary>
        public double SlopeDirection
        {
            get { return _direction; }
            set
            {
                // Compares doubles exactly, so any tiny difference from the bound spinner counts
                // as a change and raises a notification.
                if (_direction != value)
                {
                    _direction = value;
                    OnPropertyChanged("SlopeDirection");
                }
            }
        }

        /// <summary>
        /// Whether to calculate negative slopes on the back side of ridges.
        /// </summary>
        public bool BackSlopesNegative
        {
            get { return _backSlopesNegative; }
            set
            {
                if (_backSlopesNegative != value)
                {
                    _backSlopesNegative = value;
                    OnPropertyChanged("BackSlopesNegative");
                }
            }
        }

        /// <summary>
        /// Resulting elevation information.
        /// </summary>
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                // Set to null at the start of every update and filled once slopes are computed.
                // Readers must expect null while a calculation is running or when no source
                // surface exists.
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        /// <summary>
        /// Resulting slope grid bitmap.
        /// </summary>
        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set
            {
                _resultBitmap = value;
                OnPropertyChanged("ResultBitmap");
            }
        }

        /// <summary>
        /// Project UTM zone number.
        /// </summary>
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        /// <summary>
        /// UTM N-S indicator.
        /// </summary>
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        /// <summary>
        /// Mapper id for overlay.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built lazily from the prefix and the layer id, then cached. A later change to Id
                // does not change an id already built unless it is set again explicitly.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }

                return _mapperId;
            }

            set { _mapperId = value; }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Create bitmap thumbnail of the elevations in the grid.
        /// </summary>
        /// <param name="width">Width of the thumbnail bitmap to return.</param>
        /// <param name="height">Height of the thumbnail bitmap to return.</param>
        /// <returns>Thumbnail of the layer, or null.</returns>
        protected override BitmapSource CreateThumbview( int width, int height )
        {
            return null;
        }
        #endregion


        #region Public methods

        /// <summary>
        /// Get surfaces active in the project tree.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Throws if ProjVars is null. Returns an empty list when no surface is an active real
            // surface, and the editor then stops without producing a result.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface == true).ToList();
        }

        #endregion
    }
}
